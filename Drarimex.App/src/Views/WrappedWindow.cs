/*
 * Builds a borderless, transparent popup that shows the wide and tall Wrapped bitmaps side by side
 * above a footer of buttons. The constructor lays out the window and wires each button through
 * FooterButton to Copy, Save or Close. Copy and Save report their outcome by rewriting the shared _note
 * text rather than opening dialogs. Every style and brush is looked up with FindResource, so the
 * application resources must define them or construction throws.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using Drarimex.Core.Localization;
using Brushes = System.Windows.Media.Brushes;
using MediaBrush = System.Windows.Media.Brush;
using WpfImage = System.Windows.Controls.Image;

namespace Drarimex.App.Views;

/// <summary>
/// The shareable Wrapped card. It offers both the wide card (for Discord and X) and the tall one
/// (for stories), each with its own one-click copy, plus a save for both, so the user picks the frame
/// that fits where they are posting.
/// </summary>
public sealed class WrappedWindow : Window
{
    /// <summary>
    /// Status line at the left of the footer; it starts with a format hint, and Copy and Save
    /// overwrite it with their outcome.
    /// </summary>
    private readonly TextBlock _note;

    public WrappedWindow(BitmapSource wide, BitmapSource tall, int year, bool demo)
    {
        Title = "Drarimex Wrapped";
        // Only the width is fixed; SizeToContent lets the height follow the preview row and
        // footer.
        Width = 1060;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        // A transparent, chrome-free window lets the rounded Border below draw its own edge, and
        // its 16-pixel margin leaves room for the drop shadow.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        FontFamily = (FontFamily)FindResource("Sans");
        Foreground = (MediaBrush)FindResource("Text");

        _note = new TextBlock
        {
            Style = (Style)FindResource("BodyText"),
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 18, 0),
            Text = Translator.T("The wide one fits Discord and X; the tall one fits stories.")
        };

        // Close at the left, the two shares after it, the recommended Discord copy anchored at the right.
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal
        };
        // Each button gets a 10-pixel left margin in FooterButton, which spaces them in this horizontal
        // row.
        actions.Children.Add(FooterButton("CLOSE", "OutlineButton", Close, "Close Wrapped"));
        actions.Children.Add(FooterButton("SAVE BOTH", "OutlineButton", () => Save(wide, tall, year, demo), "Save Wrapped"));
        actions.Children.Add(FooterButton("COPY STORY", "OutlineButton", () => Copy(tall), "Copy tall Wrapped"));
        actions.Children.Add(FooterButton("COPY FOR DISCORD", "PrimaryButton", () => Copy(wide), "Copy Wrapped"));
        // The actions are docked right and added before _note, so the last child, _note, fills
        // whatever width is left.
        DockPanel.SetDock(actions, Dock.Right);

        var footer = new DockPanel { Margin = new Thickness(0, 18, 0, 0) };
        footer.Children.Add(actions);
        footer.Children.Add(_note);

        // The wide card leads, the tall one sits to its right at a fixed height so the whole
        // window stays compact. Both frames are visible at once, so the user reads the format they want.
        var row = new Grid();
        // The wide preview takes the star column and shrinks to the remaining width; the tall
        // preview sits in the Auto column at a fixed 448-pixel height.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(Preview(wide));
        var storyPreview = Preview(tall, 448);
        storyPreview.Margin = new Thickness(18, 0, 0, 0);
        Grid.SetColumn(storyPreview, 1);
        row.Children.Add(storyPreview);

        var panel = new StackPanel { Margin = new Thickness(28, 24, 28, 24) };
        panel.Children.Add(new TextBlock
        {
            Text = string.Format(Translator.T("YOUR {0}, WRAPPED"), year),
            Style = (Style)FindResource("Eyebrow"),
            Margin = new Thickness(0, 0, 0, 14)
        });
        panel.Children.Add(row);
        panel.Children.Add(footer);

        Content = new Border
        {
            Background = (MediaBrush)FindResource("PanelSolid"),
            BorderBrush = (MediaBrush)FindResource("HairlineStrong"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Margin = new Thickness(16),
            Child = panel,
            Effect = new DropShadowEffect { BlurRadius = 40, ShadowDepth = 0, Opacity = 0.7, Color = Colors.Black }
        };

        // With no title bar, a left press anywhere on the window starts a drag move.
        MouseLeftButtonDown += (_, e) =>
        {
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        };
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) Close();
        };
    }

    /// <summary>
    /// Translates the button caption; the automation name is applied as given, so screen readers
    /// get the untranslated English name.
    /// </summary>
    private Button FooterButton(string text, string style, Action click, string name)
    {
        var button = new Button
        {
            Content = Translator.T(text),
            Style = (Style)FindResource(style),
            Margin = new Thickness(10, 0, 0, 0)
        };
        System.Windows.Automation.AutomationProperties.SetName(button, name);
        // The handler ignores sender and arguments and only runs the supplied action.
        button.Click += (_, _) => click();
        return button;
    }

    private void Copy(BitmapSource image)
    {
        // The clipboard can raise COMException when it cannot be opened; that case turns into a
        // retry hint in _note instead of an exception.
        try
        {
            Clipboard.SetImage(image);
            _note.Text = Translator.T("Copied. Paste it into Discord with Ctrl+V.");
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            _note.Text = Translator.T("Couldn't copy right now. Try again, or save it.");
        }
    }

    private void Save(BitmapSource wide, BitmapSource tall, int year, bool demo)
    {
        // Demo runs write to a temp folder keyed by process id, leaving the real Pictures folder
        // alone.
        var folder = demo
            ? Path.Combine(Path.GetTempPath(), $"Drarimex-demo-{Environment.ProcessId}", "Pictures")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Drarimex");
        // For year 2024 this gives "Drarimex Wrapped 2024.png" and "Drarimex Wrapped 2024
        // story.png" in the same folder.
        var widePath = Path.Combine(folder, $"Drarimex Wrapped {year}.png");
        var tallPath = Path.Combine(folder, $"Drarimex Wrapped {year} story.png");
        try
        {
            // The wide card is saved first; if the tall save then fails, the wide file stays on
            // disk and the catch shows the error.
            PcCard.SavePng(wide, widePath);
            PcCard.SavePng(tall, tallPath);
            _note.Text = Translator.T("Saved to Pictures › Drarimex.");
            // Outside demo mode, Explorer opens with the wide file selected.
            if (!demo)
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                    "explorer.exe", "/select,\"" + widePath + "\"") { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _note.Text = Translator.T("Couldn't save it:") + " " + ex.Message;
        }
    }

    private Border Preview(BitmapSource img, double? height = null)
    {
        return new Border
        {
            BorderBrush = (MediaBrush)FindResource("HairlineStrong"),
            BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Top,
            Child = new WpfImage
            {
                Source = img,
                Stretch = Stretch.Uniform,
                Height = height ?? double.NaN
            }
        };
    }
}
