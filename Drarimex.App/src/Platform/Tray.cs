/*
 * The icon in the notification area, through Windows Forms' NotifyIcon, since WPF has none. A
 * left click opens the window; its menu opens it, turns work modes on or off and quits. Notes are
 * balloon notifications, translated when shown, on the UI thread; clicking one runs the action
 * given with it.
 */
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Threading;
using Drarimex.Core.Localization;

namespace Drarimex.App.Platform;

/// <summary>Drarimex in the notification area, and the notes it shows from there.</summary>
public sealed class Tray : IDisposable
{
    private readonly NotifyIcon _icon;
    private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;
    /// <summary>What clicking the latest note does; null for a note with nothing to open.</summary>
    private Action? _onClick;

    public Tray(Action show, Func<bool> workModesOn, Action<bool> setWorkModes, Action quit)
    {
        var open = new ToolStripMenuItem();
        open.Click += (_, _) => show();
        var modes = new ToolStripMenuItem();
        modes.Click += (_, _) => setWorkModes(!workModesOn());
        var exit = new ToolStripMenuItem();
        exit.Click += (_, _) => quit();
        var menu = new ContextMenuStrip();
        menu.Items.AddRange(new ToolStripItem[] { open, modes, new ToolStripSeparator(), exit });
        // Labelled as it opens, so a change of language or of work modes shows at once.
        menu.Opening += (_, _) =>
        {
            open.Text = Translator.T("Open Drarimex");
            modes.Text = Translator.T("Work modes by themselves");
            modes.Checked = workModesOn();
            exit.Text = Translator.T("Quit Drarimex");
        };

        _icon = new NotifyIcon
        {
            Icon = (Environment.ProcessPath is { } exe ? Icon.ExtractAssociatedIcon(exe) : null) ?? SystemIcons.Application,
            Text = "Drarimex",
            ContextMenuStrip = menu,
            Visible = true,
        };
        _icon.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) show(); };
        _icon.BalloonTipClicked += (_, _) => _onClick?.Invoke();
    }

    /// <summary>Shows a note from the tray; <paramref name="onClick"/> runs when it is clicked.</summary>
    public void Note(string title, string text, Action? onClick = null)
        => _dispatcher.BeginInvoke(() =>
        {
            _onClick = onClick;
            _icon.ShowBalloonTip(8000, Translator.T(title), Translator.T(text), ToolTipIcon.None);
        });

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.ContextMenuStrip?.Dispose();
        _icon.Dispose();
    }
}
