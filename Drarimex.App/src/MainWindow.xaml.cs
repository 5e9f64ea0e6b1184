/*
 * Code-behind for the borderless main window: its own caption buttons minimise, toggle maximise
 * and close, a marble background is created after load, and the root margin changes with the
 * window state.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Drarimex.App.Theme;
using Drarimex.App.Views;

namespace Drarimex.App;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // The image is built asynchronously at 1600×1075 once the window has loaded, so the
        // constructor does not wait for it.
        Loaded += async (_, _) => MarbleBrush.ImageSource = await Marble.CreateAsync(1600, 1075);
        // The borderless window runs past the screen edge when maximised, which is how
        // the title bar and caption gaps used to show up. Inset it, and clear the edge
        // it has when it comes back down.
        StateChanged += (_, _) => Root.Margin = WindowState == WindowState.Maximized ? new Thickness(7) : new Thickness(0);
    }

    private void OnMinimise(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    /// <summary>
    /// Toggles between Maximized and Normal; the StateChanged handler then resets the margin.
    /// </summary>
    private void OnMaximise(object sender, RoutedEventArgs e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
