/*
 * Shows a Doctor Guide in its own window: title, intro, note and numbered steps, and it can be
 * dragged anywhere.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Drarimex.App.ViewModels;
using Drarimex.Core.Doctor;

namespace Drarimex.App.Views;

public partial class GuideWindow : Window
{
    public GuideWindow(Guide guide)
    {
        InitializeComponent();

        Title = guide.Title;
        TitleText.Text = guide.Title;
        IntroText.Text = guide.Intro;
        NoteText.Text = guide.Note;
        // Each step gets Format.Numeral of its 1-based position, so the first step shows
        // Numeral(1).
        StepList.ItemsSource = guide.Steps
            .Select((text, i) => new { Numeral = Format.Numeral(i + 1), Text = text })
            .ToList();

        MouseLeftButtonDown += (_, e) =>
        {
            // DragMove throws unless the left button is down, hence the check.
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        };
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
