/*
 * Shows one finished card bitmap in a chromeless, draggable dialog and lets the user copy it to
 * the clipboard or write it as a PNG. The constructor builds the whole visual tree in code from
 * application resources. The three buttons then lead to Close, Save and Copy. Copy and Save catch
 * their expected failures and report success or failure by rewriting the single note line under
 * the image, which is why that TextBlock is kept in a field.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Drarimex.App.Theme;
using Drarimex.Core.Localization;
using T = Drarimex.Core.Localization.Translator;

namespace Drarimex.App.Views;

/// <summary>
/// A borderless dialog that shows a rendered card image and lets it be copied to the clipboard
/// or saved as a PNG.
/// </summary>
public sealed class PcCardWindow : Window
{
    /// <summary>
    /// The bitmap passed in is the one instance that is displayed, copied and saved.
    /// </summary>
    private readonly BitmapSource _image;
    private readonly TextBlock _note;
    /// <summary>
    /// Used both as the window title and as the start of the saved file name.
    /// </summary>
    private readonly string _kind;

    /// <param name="kind">The window title a screen reader announces.</param>
    /// <param name="heading">The small caps line above the image.</param>
    public PcCardWindow(BitmapSource image, bool demo, string kind = "Hallmark", string heading = "YOUR HALLMARK")
    {
        _image = image;
        _kind = kind;
        Title = kind;
        Width = 760;
        // Only the height follows the content. The image is uniformly scaled to the fixed inner
        // width: 760 minus 32 of frame margin, 56 of page margin and 2 of border leaves 670, so a
        // 1200x675 card shows about 377 units tall.
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // WPF throws if AllowsTransparency is true while WindowStyle is not None, so these
        // settings belong together. The transparent background lets the 16-unit frame margin hold
        // the drop shadow.
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        // FindResource throws when a key is missing, so the theme must define Sans, Text and every
        // other key named here before this window is constructed.
        FontFamily = (FontFamily)FindResource("Sans");
        Foreground = (Brush)FindResource("Text");

        _note = new TextBlock
        {
            Style = (Style)FindResource("BodyText"),
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 18, 0),
            Text = T.T("Copy it and paste straight into Discord, or save it as a picture.")
        };

        StackPanel buttons = new() { Orientation = Orientation.Horizontal };
        // Buttons are added left to right, so COPY IMAGE, the primary action, ends up rightmost.
        buttons.Children.Add(Btn("CLOSE", "OutlineButton", (_, _) => Close(), $"Close {kind}"));
        buttons.Children.Add(Btn("SAVE", "OutlineButton", (_, _) => Save(demo), $"Save {kind}"));
        buttons.Children.Add(Btn("COPY IMAGE", "PrimaryButton", (_, _) => Copy(), $"Copy {kind}"));

        DockPanel bottom = new() { Margin = new Thickness(0, 18, 0, 0) };
        // The buttons dock right, and the note, added last, fills whatever is left of the row.
        DockPanel.SetDock(buttons, Dock.Right);
        bottom.Children.Add(buttons);
        bottom.Children.Add(_note);

        StackPanel page = new() { Margin = new Thickness(28, 24, 28, 24) };
        page.Children.Add(new TextBlock
        {
            Text = T.T(heading),
            Style = (Style)FindResource("Eyebrow"),
            Margin = new Thickness(0, 0, 0, 14)
        });
        page.Children.Add(new Border
        {
            BorderBrush = (Brush)FindResource("HairlineStrong"),
            BorderThickness = new Thickness(1),
            Child = new Image { Source = image, Stretch = Stretch.Uniform }
        });
        page.Children.Add(bottom);

        Border frame = new()
        {
            Background = (Brush)FindResource("PanelSolid"),
            BorderBrush = (Brush)FindResource("HairlineStrong"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Margin = new Thickness(16),
            Child = page,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 40, ShadowDepth = 0, Opacity = .7, Color = Colors.Black
            }
        };
        Content = frame;

        MouseLeftButtonDown += (_, e) =>
        {
            // DragMove throws unless the left button is down, so the press is checked first; with
            // no title bar this is the only way to move the dialog.
            if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
            {
                DragMove();
            }
        };
        KeyDown += (_, e) =>
        {
            // With no system close box, Escape is the keyboard way out; it fires only while the
            // window has focus.
            if (e.Key == System.Windows.Input.Key.Escape)
                Close();
        };
    }

    /// <summary>
    /// Builds a themed button with a translated caption and a 10-unit left gap that spaces the row;
    /// the automation name is set exactly as passed in.
    /// </summary>
    private Button Btn(string text, string style, RoutedEventHandler click, string name)
    {
        Button b = new()
        {
            Content = T.T(text),
            Style = (Style)FindResource(style),
            Margin = new Thickness(10, 0, 0, 0)
        };
        // The image is announced by the dialog; the buttons themselves need their name too.
        System.Windows.Automation.AutomationProperties.SetName(b, name);
        b.Click += click;
        return b;
    }

    private void Copy()
    {
        try
        {
            // Clipboard.SetImage can raise a COMException when another process holds the clipboard
            // open; that case only changes the note, so the user can retry or save.
            Clipboard.SetImage(_image);
            _note.Text = T.T("Copied. Paste it into Discord with Ctrl+V.");
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            _note.Text = T.T("Couldn't copy right now. Try again, or save it.");
        }
    }

    private void Save(bool demo)
    {
        // Demo runs write under a temp folder keyed by process id, away from the Pictures library;
        // normal runs go to a Drarimex folder inside Pictures.
        string directory = demo
            ? Path.Combine(Path.GetTempPath(), $"Drarimex-demo-{Environment.ProcessId}", "Pictures")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Drarimex");
        // The time uses dots because colons are not allowed in Windows file names, e.g. "Hallmark
        // yyyy-MM-dd 14.05.png" for a save at 14:05.
        string path = Path.Combine(directory, $"{_kind} {DateTime.Now:yyyy-MM-dd HH.mm}.png");
        try
        {
            PcCard.SavePng(_image, path);
            _note.Text = T.T("Saved to Pictures › Drarimex.");
            // Skipped for demo runs, so the temp folder is never opened; the quotes keep the
            // space-containing path as one argument to /select.
            if (!demo)
            {
                // Explorer opening the folder with the new file selected shows where it went.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe",
                    $"/select,\"{path}\"") { UseShellExecute = true });
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only IO and permission failures are caught and shown with their message; any other
            // exception leaves this method.
            _note.Text = T.T("Couldn't save it:") + " " + ex.Message;
        }
    }
}
