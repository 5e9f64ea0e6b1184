using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Drarimex.App.Platform;
using Drarimex.App.ViewModels;
using Drarimex.Core.Hardware;
using Drarimex.Core.Recap;
using Drarimex.Core.Sensors;
using Drarimex.Core.Settings;
using Drarimex.Core.WorkModes;

namespace Drarimex.App;

public class App : Application
{
    private AppServices? _services;
    private SingleInstance? _instance;
    private Tray? _tray;
    private MainWindow? _window;
    private MainViewModel? _main;
    private DispatcherTimer? _nvidiaTimer;
    private DispatcherTimer? _updateTimer;
    private DispatcherTimer? _recapTimer;
    private volatile bool _creativeOpen;
    // Has the "there is an update" note already been shown this run?
    private bool _updateNoted;
    private bool _contentLoaded;

    // Is the computer quiet and free right now, so restarting to update costs nothing?
    private bool Quiet()
        => _services is { } s && _main is { } m
           && s.Sessions.Playing is null && s.WorkModes.Session is null
           && !m.Proof.IsRunning && !m.Cleanup.IsCleaning;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += OnUnhandled;

        if (e.Args.Any(a => a.Equals("--install-nvidia", StringComparison.OrdinalIgnoreCase)))
        {
            Shutdown(WindowsNvidiaDrivers.RunInstaller(e.Args));
            return;
        }
        if (e.Args.Any(a => a.Equals("--nvidia-check", StringComparison.OrdinalIgnoreCase)))
        {
            Shutdown(WindowsNvidiaDrivers.RunCheck(e.Args));
            return;
        }
        if (e.Args.Any(a => a.Equals("--install-drivers", StringComparison.OrdinalIgnoreCase)))
        {
            Shutdown(WindowsDriverUpdates.RunInstaller(e.Args));
            return;
        }

        var demo = e.Args.Any(a => a.Equals("--demo", StringComparison.OrdinalIgnoreCase));

        var background = e.Args.Any(a => a.Equals("--background", StringComparison.OrdinalIgnoreCase));

        if (e.Args.Any(a => a.Equals("--quit", StringComparison.OrdinalIgnoreCase)))
        {
            SingleInstance.QuitRunning();
            Shutdown();
            return;
        }

        // One copy only. A second one hands off and goes away; asking it to show
        // itself is how it opens the one already here.
        if (!demo)
        {
            _instance = SingleInstance.Claim(
                () => Dispatcher.BeginInvoke(ShowWindow),
                () => Dispatcher.BeginInvoke(Quit));
            if (_instance is null) { Shutdown(); return; }
        }

        var services = AppServices.Create(demo);
        _services = services;
        services.WorkModes.Recover();

        // In demo mode settings go to a temporary file of their own, so the screenshots
        // cannot overwrite a real account's settings.
        var settings = new SettingsViewModel(new AppSettingsStore(demo
            ? Path.Combine(Path.GetTempPath(), $"Drarimex-demo-{Environment.ProcessId}", "settings.json")
            : AppSettingsStore.DefaultFile), demo);
        ScreenTranslator.Install();
        Drarimex.Core.Localization.Translator.SetLanguage(settings.Current.Language);
        _main = new MainViewModel(services, settings);
        _window = new MainWindow { DataContext = _main };
        _window.Closing += OnWindowClosing;
        ScreenTranslator.Watch(_window);
        MainWindow = _window;

        _tray = new Tray(ShowWindow,
            () => services.WorkModes.Settings.Games || services.WorkModes.Settings.Creative,
            on =>
            {
                services.WorkModes.UpdateSettings(services.WorkModes.Settings with { Games = on, Creative = on });
            },
            Quit);

        _main.Priority.Asked += q =>
        {
            // Only say so in the tray if they cannot see it in the window.
            if (!_window.IsVisible || _window.WindowState == WindowState.Minimized)
                _tray.Note(q.Title, Drarimex.Core.Localization.Translator.T("Open Drarimex to choose which goes first, or to share priority."), ShowWindow);
        };
        _main.TuneUp.CreativeAppOpen = () => _creativeOpen;
        _main.TuneUp.Done += summary =>
            _tray.Note("Weekly tune-up done", Drarimex.Core.Localization.Translator.T(summary) + Drarimex.Core.Localization.Translator.T(". Details in Drarimex."));
        _main.Games.AutoMatched += names =>
            _tray.Note(string.Join(", ", names) + " matched to this PC",
                       "Drarimex set the game's own settings for this PC. To go back, use Tune-up › History › Undo changes.");

        if (!background) _window.Show();

        _main.Suggestions.FlushAsync();

        // The game overlay is drawn separate from the window, so it sits on the game.
        var overlay = new FpsOverlay(services.Sessions,
                                     () => settings.Current.FpsOverlay,
                                     () => Enum.TryParse<OverlayCorner>(settings.Current.OverlayCorner, out var c) ? c : OverlayCorner.TopLeft);
        _main.Reports.PreviewOverlay = overlay.Preview;

        FirstLookAsync(background);

        services.Watcher.OnBackground = running =>
        {
            services.WorkModes.Tick(running, DateTimeOffset.Now,
                                    services.IsDemo ? null : FullScreen.Pid());

            // A capture tool or editor behind this is Creative's whole point.
            _creativeOpen = running.Any(r =>
                AppCatalog.ByExe(r.ExeName) is { } k && k.Category != AppCategory.Gaming);

            services.Sessions.Tick(services.IsDemo
                ? running.Where(r => r.Pid != 7201).ToList()
                : running);
            services.Network.SteadyWifi(settings.Current.SteadyWifi && services.Sessions.Playing is not null);
            services.Snapshots.Watch(
                running, services.HeatWatch.Latest is { Level: >= HeatLevel.Hot } h
                         && DateTimeOffset.Now - h.At < TimeSpan.FromMinutes(2));
        };
        services.Watcher.Start();

        // Its own clock, so a long game gets watched even while everything else is idle.
        services.HeatWatch.Enabled = () => settings.Current.HeatAlerts;
        services.HeatWatch.Alert += alert => Dispatcher.BeginInvoke(() =>
        {
            _main.Heat.Refresh();
            _tray?.Note(alert.Title, Drarimex.Core.Localization.Translator.T(alert.Message) + " " + Drarimex.Core.Localization.Translator.T("Click for what to do."),
                        () => { ShowWindow(); _main.Navigate("heat"); });
        });
        services.HeatWatch.Start();
        services.Snapshots.Start();

        SessionEnding += (_, _) => EndWorkMode();

        _updateTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(6) };
        _updateTimer.Tick += async (_, _) =>
        {
            // Every six hours, so it never waits in silence. Checking costs nothing.
            await settings.CheckAsync();
            if (settings.HasUpdate && !_updateNoted && _tray is not null)
            {
                _updateNoted = true;
                _tray.Note("A new version of Drarimex is ready", "Restart Drarimex to update, or install it now from Settings.");
            }
        };
        _updateTimer.Start();

        // NVIDIA cuts a new game-ready driver almost weekly, and that driver is where
        // stutter and artifacts actually get fixed. So watch it: quietly, every six
        // hours after a first look, never in demo mode. A tray note is the whole
        // announcement. Nobody installs a driver without clicking.
        if (!services.IsDemo)
        {
            _nvidiaTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(3) };
            _nvidiaTimer.Tick += async (_, _) =>
            {
                _nvidiaTimer.Interval = TimeSpan.FromHours(6);
                var latest = await _main.Drivers.CheckNvidiaAsync();
                if (latest is not null && settings.Current.NvidiaNoted != latest.Version && _tray is not null)
                {
                    settings.Save(settings.Current with { NvidiaNoted = latest.Version });
                    _tray.Note("NVIDIA driver " + latest.Version + " is out",
                               Drarimex.Core.Localization.Translator.T("One click in Tune-up › Health › Drivers downloads and installs it."),
                               () => { ShowWindow(); _main.Navigate("drivers"); });
                }
            };
            _nvidiaTimer.Start();
        }

        // The weekly note, so it turning up does not wait on somebody opening the app
        // at the right moment. It checks every half hour, and a missed week shows
        // itself too. The actual build runs in the app, which already has the history
        // and the process knowledge this needs.
        _recapTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(30) };
        _recapTimer.Tick += async (_, _) => await RecapIfDueAsync(settings);
        _recapTimer.Start();
        _ = Dispatcher.InvokeAsync(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(20));
            await RecapIfDueAsync(settings);
        });

        // One check at launch, as soon as the window is up, and carried out if the
        // computer is free then: an update that waits for somebody to stop a game
        // arrives some time, and "some time" is why nobody trusts it.
        _ = Dispatcher.InvokeAsync(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(8));
            if (await settings.UpdateOnStartAsync(Quiet, reopenInTray: !_window.IsVisible))
                return;
            await settings.CheckAsync();
        });
    }

    // A week that happened gets shown once, and a missed week gets shown too.
    private async Task RecapIfDueAsync(SettingsViewModel settings)
    {
        if (_tray is null || _main is null || _services is null || !settings.Current.WeeklyRecap)
            return;
        if (!RecapSchedule.IsDue(DateTime.Now, settings.Current.LastRecapShown))
            return;

        // Marked first: if the note is missed, that is still this week shown.
        settings.Save(settings.Current with { LastRecapShown = DateTime.Now });

        var recap = await Recaps.BuildAsync(_services);
        if (recap.IsEmpty) return;

        _tray.Note("Your week on this PC", Recaps.Note(recap), () =>
        {
            ShowWindow();
            _main.Navigate("home");
            _main.Overview.ShowWeekAsync();
        });
    }

    // The first look at this PC, then today's baseline unless started in the background.
    private async Task FirstLookAsync(bool background)
    {
        await _main.Overview.ScanAsync();
        // Nothing else first: Optimize searches, warms the cache and can start a
        // game. Baselining each of those is how the app ran at four gigabytes.
        if (!background) await BaselineAsync();
    }

    // One take of today's baseline once there is a profile, told whether a game is running.
    private Task BaselineAsync()
        => _main?.Overview.Profile is null || _services is null ? Task.CompletedTask
           : _main.Proof.TakeBaselineIfNeededAsync(_services.Sessions.Playing is not null);

    private void ShowWindow()
    {
        if (_window is null) return;
        _ = BaselineAsync();
        _window.Show();
        if (_window.WindowState == WindowState.Minimized) _window.WindowState = WindowState.Normal;
        _window.Activate();
        // This is what actually fronts it. Show() shows the window; it does not bring it forward.
        _window.Topmost = true;
        _window.Topmost = false;
    }

    private void OnWindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        var settings = _main!.Settings;
        if (_quitting || !settings.CloseToTray || _tray is null)
        {
            Quit();
            return;
        }
        e.Cancel = true;
        _window!.Hide();
        if (!settings.Current.TrayNoteShown)
        {
            _tray.Note("Drarimex is still running",
                       "It keeps work modes going from here, by the clock. Right-click the icon to quit.");
            settings.Save(settings.Current with { TrayNoteShown = true });
        }
    }

    private bool _quitting;
    private void Quit()
    {
        if (_quitting) return;
        _quitting = true;
        Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        EndWorkMode();
        _services?.Snapshots.Dispose();
        _services?.Sessions.Dispose();
        _services?.HeatWatch.Dispose();
        _tray?.Dispose();
        _instance?.Dispose();
        base.OnExit(e);
    }

    private void EndWorkMode()
    {
        if (_services is null) return;
        _services.Watcher.Stop();
        try { _services.WorkModes.Stop(); }
        catch (Exception) { /* system state may already be gone; nothing further to do */ }
    }

    private static void OnUnhandled(object? sender, DispatcherUnhandledExceptionEventArgs e)
    {
        MessageBox.Show(Drarimex.Core.Localization.Translator.T("Something went wrong, and Drarimex stopped what it was doing. Nothing was changed without a restore point.") + "\n\n" + e.Exception.Message,
                        "Drarimex", MessageBoxButton.OK, MessageBoxImage.Warning);
        e.Handled = true;
    }

    // Written by hand because generating it needs the WPF build tasks, which are
    // what made Visual Studio unable to open this project at all.
    [System.Diagnostics.DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "11.0.0.0")]
    public void InitializeComponent()
    {
        if (_contentLoaded) return;
        _contentLoaded = true;
        var resourceLocater = new System.Uri("/Drarimex;component/app.xaml", System.UriKind.Relative);
        System.Windows.Application.LoadComponent(this, resourceLocater);
    }

    [System.STAThread]
    [System.Diagnostics.DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "11.0.0.0")]
    public static void Main()
    {
        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
