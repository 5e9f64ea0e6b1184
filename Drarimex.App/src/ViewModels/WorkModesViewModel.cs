/*
 * Backs the game and work mode pages: one WorkModesViewModel per kind, with rows for switchable
 * apps and focusable windows. The rows call back into the page through delegates. All state comes
 * from WorkModeController's settings, current session and history. Refresh rebuilds the page on
 * construction, on Open, and whenever the controller reports a change, which is marshalled to the
 * UI dispatcher. Setters write settings back through UpdateSettings, and Focus, Release and Stop
 * run on the thread pool. Window activity comes from successive CPU-time readings per pid.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Drarimex.App.Platform;
using Drarimex.Core.Hardware;
using Drarimex.Core.WorkModes;

namespace Drarimex.App.ViewModels;

/// <summary>One switchable app in the kind's list.</summary>
public sealed class WorkModeAppItem : ObservableObject
{
    private readonly Action<string, bool> _changed;
    private bool _isOn;

    public WorkModeAppItem(string name, bool isOn, Action<string, bool> changed)
    { Name = name; _isOn = isOn; _changed = changed; }

    public string Name { get; }

    public bool IsOn
    {
        get => _isOn;
        // The callback fires only when Set reports a real change, so assigning the same value does
        // not rewrite the exclusions.
        set { if (Set(ref _isOn, value)) _changed(Name, value); }
    }
}

/// <summary>One open program of the work mode's own, with Focus and Release.</summary>
public sealed class FocusItem : ObservableObject
{
    public FocusItem(int pid, string title, Action<int> focus, Action release)
    {
        Pid = pid;
        Title = title;
        FocusCommand = new RelayCommand(() => focus(Pid));
        // Takes no pid: it releases whatever focus the controller holds.
        ReleaseCommand = new RelayCommand(release);
    }

    public int Pid { get; }
    public string Title { get; }
    public string FocusName => "Focus " + Title;
    public ICommand FocusCommand { get; }
    public ICommand ReleaseCommand { get; }

    private bool _isFocused;
    public bool IsFocused { get => _isFocused; set => Set(ref _isFocused, value); }

    private bool _isBusy;
    /// <summary>A colour hint for the activity line; never the only signal.</summary>
    public bool IsBusy { get => _isBusy; set => Set(ref _isBusy, value); }

    /// <summary>
    /// Stays "Measuring…" until a second CPU reading for this pid allows a rate.
    /// </summary>
    private string _activity = "Measuring…";
    public string Activity { get => _activity; set => Set(ref _activity, value); }
}

/// <summary>
/// A work mode page's state: one switch, the apps that trigger it, and the
/// leading-edge details of the session that is running now.
/// </summary>
public sealed class WorkModesViewModel : ObservableObject
{
    private readonly WorkModeController _controller;
    private readonly Func<HardwareProfile?> _profile;
    private readonly bool _demo;
    private readonly IWindowInfo _windows;
    private readonly SettingsViewModel _settings;
    private bool _showHistory;
    private ICommand? _toggleHistory;
    /// <summary>Last CPU reading per pid, for an estimate between refreshes.</summary>
    private readonly Dictionary<int, (TimeSpan Cpu, DateTime At)> _lastCpu = new();

    public WorkModesViewModel(AppServices services, Func<HardwareProfile?> profile, WorkModeKind kind,
        SettingsViewModel settings, Action<string> navigate)
    {
        Kind = kind;
        _controller = services.WorkModes;
        _profile = profile;
        _demo = services.IsDemo;
        _windows = services.Windows;
        _settings = settings;
        // Changed may fire off the UI thread; BeginInvoke queues Refresh on the dispatcher, and
        // the null check covers the app shutting down.
        _controller.Changed += () => System.Windows.Application.Current?.Dispatcher.BeginInvoke(Refresh);
        // Live session details keep up while the page is open.
        services.Watcher.Changed += _ => UpdateActivity();
        DriversCommand = new RelayCommand(_ => navigate("drivers"));
        ProjectsCommand = new RelayCommand(_ => navigate("snapshots"));
        Refresh();
    }

    public WorkModeKind Kind { get; }

    /// <summary>The game page, written the way a gamer reads it.</summary>
    public bool IsCreative => Kind == WorkModeKind.Creative;
    public bool IsGaming => Kind == WorkModeKind.Gaming;
    public string TitleWord => IsGaming ? "Game" : "Work";
    public string Intro => IsGaming
        ? "When a game starts, it goes first and the rest of the PC steps aside: the fastest power plan, sync apps waiting, steady Wi-Fi. It starts by itself, only for games, and when the game closes everything returns exactly as it was."
        : "When a creative app opens, it goes first and the rest of the PC steps aside, and you can put one open file ahead of the others. It starts by itself, only for creative apps, and when the app closes everything returns exactly as it was.";
    public string SwitchName => IsGaming ? "Game mode switch" : "Work mode switch";
    public ICommand DriversCommand { get; }
    public ICommand ProjectsCommand { get; }
    /// <summary>Points at the right place for each kind of program.</summary>
    public string DriverText => IsGaming
        ? "Game Ready graphics drivers: out first, with fixes for new games. Drivers in Your PC follows this side."
        : "Studio graphics drivers: tested for creative apps. Drivers in Your PC follows this side.";

    /// <summary>The one network setting on either page, kept in step with Settings.</summary>
    public bool SteadyWifi
    {
        get => _settings.Current.SteadyWifi;
        set { _settings.Save(_settings.Current with { SteadyWifi = value }); Raise(nameof(SteadyWifi)); }
    }

    /// <summary>The small on-screen counter while on the game page. Off by default.</summary>
    public bool FpsOverlay
    {
        get => _settings.Current.FpsOverlay;
        set { _settings.Save(_settings.Current with { FpsOverlay = value }); Raise(nameof(FpsOverlay)); }
    }

    /// <summary>Windows of the running creative app, ready to focus one and release the rest.</summary>
    public ObservableCollection<FocusItem> Windows { get; } = new();
    /// <summary>
    /// A single window has nothing to be focused over, so the list shows only from two windows up.
    /// </summary>
    public bool HasWindows => Windows.Count > 1;
    public string FocusIntro
    {
        get
        {
            var s = Mine;
            return s is null ? "" :
                $"{s.Trigger} has {Format.Count(Windows.Count).ToLowerInvariant()} windows open. Focus one and it gets the fastest cores; the others wait in Windows' efficiency mode until you release it or close that file.";
        }
    }

    private void RebuildWindows()
    {
        // The game page always gets an empty list, which clears any rows left from before.
        var s = IsCreative ? Mine : null;
        // A project can hold files inside several creative apps: the focus list
        // covers each of their windows.
        var owned = (s?.AppProcesses ?? new List<RunningProcess>())
            .Where(p => AppCatalog.ByExe(p.ExeName) is { Category: not AppCategory.Gaming })
            .ToList();
        // Stable order by pid: the same project keeps its rows in the same place.
        if (!owned.Select(p => p.Pid).SequenceEqual(Windows.Select(w => w.Pid)))
        {
            Windows.Clear();
            foreach (var p in owned.OrderBy(p => p.Pid))
                Windows.Add(new FocusItem(p.Pid, Clean(_windows.Title(p.Pid), s!.Trigger, p.Pid),
                    Focus, Release));
        }
        // Recomputed on every pass, so with no session every row is unfocused.
        foreach (var item in Windows) item.IsFocused = s?.FocusPid == item.Pid;
        UpdateActivity();
        Raise(nameof(HasWindows)); Raise(nameof(FocusIntro));
    }

    private static string Clean(string? title, string app, int pid)
    {
        // "scene.blend - Blender" gives "scene.blend". A title starting with " - " has dash 0 and
        // is kept whole. A 90-character name becomes its first 67 characters plus an ellipsis.
        if (string.IsNullOrWhiteSpace(title)) return $"{app} window {pid}";
        var dash = title.IndexOf(" - ", StringComparison.Ordinal);            // "scene.blend - Blender"
        var name = dash > 0 ? title[..dash] : title;
        return name.Length > 70 ? name[..67] + "…" : name;
    }

    /// <summary>
    /// What each window is doing right now, from its own CPU time against the
    /// last reading. No GPU counter reads cheaply, so a window using the card
    /// without CPU time shows as Idle; the exact GPU share stays on the sensors.
    /// </summary>
    private void UpdateActivity()
    {
        // Below two windows no activity is shown, so no readings are taken.
        if (Windows.Count < 2) return;
        var now = DateTime.UtcNow;
        foreach (var w in Windows)
        {
            // No CPU time means the process is gone; its stored reading is left as it was.
            if (_windows.CpuTime(w.Pid) is not { } cpu) { w.Activity = "Closing…"; continue; }
            // The time check keeps the divisor above zero when two calls share a timestamp.
            if (_lastCpu.TryGetValue(w.Pid, out var last) && now > last.At)
            {
                // CPU seconds used per wall-clock second. For example, 2 s of CPU over 1 s gives
                // 2.0, shown as "about 2 cores"; 0.1 is Idle; 1.0 is "about 1 core".
                double cores = (cpu - last.Cpu).TotalSeconds / (now - last.At).TotalSeconds;
                w.Activity = cores < 0.15 ? "Idle"
                           : cores < 1.5 ? "Working · about 1 core"
                           : $"Working hard · about {cores:0} cores";
                // Uses the same 0.15 threshold as the Idle text, so the colour and the words
                // agree.
                w.IsBusy = cores >= 0.15;
            }
            _lastCpu[w.Pid] = (cpu, now);
        }
    }

    /// <summary>
    /// Runs on the thread pool so the controller's work does not block the UI thread; the outcome
    /// arrives through Changed.
    /// </summary>
    private void Focus(int pid) => _ = Task.Run(() => _controller.Focus(pid));

    private void Release() => _ = Task.Run(_controller.Release);

    private WorkModeSettings ModeSettings => _controller.Settings;
    /// <summary>This page's session only, even when both kinds are running together.</summary>
    private WorkModeSession? Mine => _controller.Session is { } s && (s.Kind == Kind || s.Kinds.Contains(Kind)) ? s : null;

    public bool Enabled
    {
        get => IsGaming ? ModeSettings.Games : ModeSettings.Creative;
        set
        {
            // The page's own kind picks which flag changes; the rest of the settings carry over in
            // the copy.
            _controller.UpdateSettings(IsGaming ? ModeSettings with { Games = value } : ModeSettings with { Creative = value });
            // Switching off stops a running session only when it belongs to this page.
            if (!value && Mine is not null) _ = Task.Run(_controller.Stop);
        }
    }

    /// <summary>
    /// These setters raise nothing themselves; Refresh raises these names with the rest.
    /// </summary>
    public bool RaisePriority { get => ModeSettings.RaisePriority; set => _controller.UpdateSettings(ModeSettings with { RaisePriority = value }); }
    public bool PowerPlan { get => ModeSettings.PowerPlan; set => _controller.UpdateSettings(ModeSettings with { PowerPlan = value }); }
    public bool QuietBackground { get => ModeSettings.QuietBackground; set => _controller.UpdateSettings(ModeSettings with { QuietBackground = value }); }

    public bool IsActive => Mine is not null;
    public ObservableCollection<WorkModeAppItem> Apps { get; } = new();
    public bool HasApps => Apps.Count > 0;
    public ObservableCollection<string> Details { get; } = new();

    public bool HasHistory => History.Count > 0;
    /// <summary>Older sessions of this mode, collapsed by default.</summary>
    public ObservableCollection<WorkModeHistoryItem> History { get; } = new();
    public bool ShowHistory { get => _showHistory; set { Set(ref _showHistory, value); Raise(nameof(HistoryArrowAngle)); } }
    /// <summary>0 right, 180 down: the arrow pattern used on Settings' Your data.</summary>
    public double HistoryArrowAngle => ShowHistory ? 180 : 0;
    /// <summary>The disclosure row's own name for a screen reader.</summary>
    public string HistoryHeading => $"RECENT · {History.Count}";
    public ICommand ToggleHistoryCommand => _toggleHistory ??= new RelayCommand(_ => ShowHistory = !ShowHistory);

    public string SwitchText => Enabled ? "ON" : "OFF";
    /// <summary>The shared background list the card names (one writer in WorkModeController).</summary>
    public string BackgroundList => string.Join(", ", BackgroundApps.Known.Values.Distinct());

    public string Status
    {
        get
        {
            // Order matters: a running session wins, then the switch being off, then the kind.
            if (Mine is { } s)
                return $"Active for {s.Trigger} since {s.Since.LocalDateTime:HH:mm}.";
            if (!Enabled)
                return IsGaming ? "Off. Nothing changes when a game starts." : "Off. Nothing changes when your apps open.";
            if (IsGaming) return "On. Starts by itself when a game runs.";
            // The first three switched-on apps in list order; more are not named.
            var names = Apps.Where(a => a.IsOn).Select(a => a.Name).Take(3).ToList();
            return names.Count > 0
                ? "On. Starts by itself for " + string.Join(", ", names) + "."
                : "On. Waiting for a creative app you choose below.";
        }
    }

    public void Open() => Refresh();

    private void Refresh()
    {
        // The game page has no per-app list, so it compares against an empty list and clears any
        // rows.
        var installed = IsCreative
            ? (_profile()?.Apps ?? Array.Empty<InstalledApp>())
                .Where(a => a.Category != AppCategory.Gaming)
                .Select(a => a.Name).ToList()
            : new List<string>();
        // Rebuild only when the app set changed, so nothing is lost mid-interaction.
        if (!installed.SequenceEqual(Apps.Select(a => a.Name)))
        {
            Apps.Clear();
            foreach (var name in installed)
                Apps.Add(new WorkModeAppItem(name, !ModeSettings.ExcludedApps.Contains(name), SetApp));
        }

        // Runs before Details so the focused window's title can be looked up from the fresh rows.
        RebuildWindows();
        Details.Clear();
        if (Mine is { } session)
        {
            if (session.Raised.Count > 0)
                Details.Add($"{session.Trigger} runs ahead of your other programs (above-normal priority).");
            // Three cases: the plan was changed, it was wanted but left alone, or it was switched
            // off.
            Details.Add(session.SetPlanName is { } plan
                ? $"Power plan set to {plan}, from {session.PreviousPlanName}."
                : ModeSettings.PowerPlan ? "Power plan left as it was: already the fastest, on battery, or this PC has no faster plan."
                               : "Power plan left as it was.");
            // What actually stepped aside, only those that were running.
            if (session.FocusPid is { } focus)
                Details.Add($"Focused on {Windows.FirstOrDefault(w => w.Pid == focus)?.Title ?? "one window"}. The other {session.Trigger} windows wait in efficiency mode.");
            // Falls back to the executable name for processes outside the known list, and lists
            // each name once.
            var stepped = session.Lowered.Select(l => BackgroundApps.Known.GetValueOrDefault(l.ExeName, l.ExeName)).Distinct().ToList();
            if (stepped.Count > 0)
                Details.Add("Stepped aside: " + string.Join(", ", stepped) + ". Still running, just after your app.");
        }

        // Rebuilt from the controller on every refresh, so it always matches the controller's
        // history.
        History.Clear();
        foreach (var item in new WorkModeHistoryReader(_controller).Read(Kind))
            History.Add(item);

        // Every computed property the page binds to is raised here, since most setters rely on
        // this refresh.
        foreach (var p in new[] { nameof(Enabled), nameof(SteadyWifi), nameof(FpsOverlay), nameof(RaisePriority), nameof(PowerPlan),
            nameof(QuietBackground), nameof(IsActive), nameof(HasApps), nameof(HasHistory), nameof(HistoryHeading), nameof(SwitchText), nameof(Status) })
            Raise(p);
    }

    private void SetApp(string name, bool on)
    {
        // Works on a copy so the current settings' set stays untouched until UpdateSettings takes
        // the new one; adding or removing twice changes nothing.
        var excluded = new HashSet<string>(ModeSettings.ExcludedApps);
        if (on) excluded.Remove(name);
        else excluded.Add(name);
        _controller.UpdateSettings(ModeSettings with { ExcludedApps = excluded });
    }
}

/// <summary>One past session of a work mode, already written in plain words.</summary>
public sealed record WorkModeHistoryItem(string Trigger, string When, string Length);

/// <summary>Work mode's account of past sessions, written in words a person reads.</summary>
internal sealed class WorkModeHistoryReader
{
    private readonly WorkModeController _controller;
    public WorkModeHistoryReader(WorkModeController controller) => _controller = controller;

    /// <summary>
    /// Takes the first eight sessions of this kind in the controller's own order.
    /// </summary>
    public IEnumerable<WorkModeHistoryItem> Read(WorkModeKind kind) =>
        _controller.History.Where(h => h.Kind == kind).Take(8).Select(h =>
        {
            var span = h.Ended - h.Started;
            // 45 s gives "under a minute", 42 min gives "42 min", and 1 h 5 min 30 s gives "1 h 5
            // min". Whole hours come from TotalHours, so 26 h shows as "26 h 0 min".
            var length = span.TotalMinutes < 1 ? "under a minute"
                       : span.TotalHours < 1 ? $"{(int)span.TotalMinutes} min"
                       : $"{(int)span.TotalHours} h {span.Minutes} min";
            // The start time is converted to local time before formatting, as in "3 Mar · 14:05".
            return new WorkModeHistoryItem(h.Trigger, h.Started.LocalDateTime.ToString("d MMM · HH:mm"), length);
        });
}
