/*
 * Builds the home page for either gaming or creative work from one class, chosen by the
 * constructor flag. The constructor creates four readiness items in a fixed order and hooks events
 * from findings, the week summary, drivers, ping and snapshots. Refresh then pulls current state
 * from the services into those items by index, reloads game sessions or project lines, rebuilds
 * the fixes list and re-raises every computed text property. Until the first Refresh, sessions are
 * empty and every item's state is unknown.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Drarimex.Core.Recap;
using Drarimex.Core.Sensors;
using Drarimex.Core.WorkModes;

namespace Drarimex.App.ViewModels;

// The home page for one way of working: how ready the PC is for it, and what's been happening.
public sealed class WorldHomeViewModel : ObservableObject
{
    private readonly AppServices _services;
    private readonly DriversViewModel _drivers;
    private readonly PingViewModel _ping;
    private readonly Action<string> _navigate;

    public WorldHomeViewModel(bool gaming, AppServices services, OverviewViewModel overview, DriversViewModel drivers, PingViewModel ping, Action<string> navigate)
    {
        IsGaming = gaming;
        _services = services;
        Overview = overview;
        _drivers = drivers;
        _ping = ping;
        _navigate = navigate;

        // Refresh updates these by position (0 mode, 1 driver, 2 heat, 3 ping or drive), so
        // reordering them mismatches states and labels. Ping is neutral because Refresh only ever
        // gives it an unknown state.
        Ready = new[]
        {
            new ReadyItem(gaming ? "Game mode" : "Work mode", "mode", navigate),
            new ReadyItem(gaming ? "Game Ready driver" : "Studio driver", "drivers", navigate),
            new ReadyItem("Temperature", "heat", navigate),
            gaming ? new ReadyItem("Ping", "ping", navigate, neutral: true) : new ReadyItem("Drive space", "storage", navigate),
        };

        // The command parameter is the navigation key; anything that isn't a string goes to
        // "home".
        GoCommand = new RelayCommand(p => navigate(p as string ?? "home"));

        // Finding changes rebuild only the fixes and week changes only re-raise text, while a
        // finished scan, driver status, ping title and (in creative mode) snapshot changes run a
        // full Refresh.
        overview.Findings.CollectionChanged += (_, _) => RefreshFixes();
        overview.WeekChanged += () => RaiseAll();
        overview.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(OverviewViewModel.HasScanned)) Refresh(); };
        _drivers.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(DriversViewModel.NvidiaStatus)) Refresh(); };
        _ping.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(PingViewModel.Title)) Refresh(); };
        services.Snapshots.Changed += () => { if (!gaming) Refresh(); };
    }

    public bool IsGaming { get; }
    public bool IsCreative => !IsGaming;

    public OverviewViewModel Overview { get; }

    /// <summary>
    /// A neutral item counts as ready only while its state is unknown. For example, with mode,
    /// driver and heat good and ping null, this is true.
    /// </summary>
    private bool AllReady => Ready.All(r => r.IsGood || r.Neutral && r.Good is null);

    public IReadOnlyList<ReadyItem> Ready { get; }

    public string ReadyTitle => IsGaming ? "READY TO PLAY" : "READY TO CREATE";

    public string Headline => AllReady ? "Ready to" : "Almost ready to";
    public string HeadlineAccent => IsGaming ? "play." : "create.";
    public string Subline
    {
        get
        {
            // The text is picked in order: checking while nothing is known, then the first bad
            // item, then all ready, then the non-neutral items still unknown.
            var known = Ready.Where(r => r.Good is not null).ToList();
            var bad = Ready.Where(r => r.IsBad).ToList();
            if (known.Count == 0) return IsGaming ? "Checking your PC for games…" : "Checking your PC for your work…";

            // For example, two good, one bad and one unknown gives "2 of 4 ready", followed by the
            // bad item's label and status.
            var done = $"{Ready.Count(r => r.IsGood)} of {Ready.Count} ready";

            if (bad.Count > 0)
                return $"{done}. Next: {bad[0].Label} — {bad[0].Status}.";

            if (AllReady)
                return IsGaming ? "All four checks pass. Your PC is set for games."
                                : "All four checks pass. Your PC is set for your work.";

            var missing = Ready.Where(r => r.Good is null && !r.Neutral).Select(r => r.Label).ToList();
            return missing.Count == 0 ? $"{done}." : $"{done}. Still to check: {string.Join(", ", missing)}.";
        }
    }

    /// <summary>
    /// Sessions are only loaded in gaming mode, so the creative page always falls back to the
    /// placeholder.
    /// </summary>
    public string LastGameTitle => WorldHome.LastGame(Sessions) is { } g ? g.Game : "No game yet";

    /// <summary>
    /// The frame rate is appended only when frame data exists with a positive average.
    /// </summary>
    public string LastGameText => WorldHome.LastGame(Sessions) is { } g
        ? $"{When(g.Ended)} · {Format.Duration(g.Length)}"
          + (g.Frames is { AvgFps: > 0 } f ? $" · {f.AvgFps:0} FPS average" : "")
        : "Play a game and Drarimex reports how it ran: frame rate, heat and what held it back.";

    /// <summary>
    /// For example, Before 60 and After 72 gives "+12 FPS"; with no measured gain a dash is shown.
    /// </summary>
    public string GainValue => WorldHome.FpsGain(Sessions) is { } g ? $"+{g.After - g.Before:0} FPS" : "–";

    public string GainText => WorldHome.FpsGain(Sessions) is { } g
        ? $"{g.Game}, {g.Before:0} → {g.After:0}"
        : "Measured over two sessions of a game";

    /// <summary>
    /// Less than one minute of play in the week shows a dash.
    /// </summary>
    public string PlayValue => Overview.Week is { } w && w.PlayTime.TotalMinutes >= 1 ? Format.Duration(w.PlayTime) : "–";

    public bool HasProjects => Projects.Count > 0;
    public string ProjectsText
    {
        get
        {
            var cfg = _services.Snapshots.Settings;
            // A null settings object or an explicitly empty file list shows the setup prompt.
            if (cfg is null || cfg.AutoSaveFiles is not null && cfg.AutoSaveFiles.Count == 0)
                return "Choose the files you're working on, and Drarimex copies them on a timer and the moment an app looks like it may crash.";
            // The stored interval is normalized before it is turned into text.
            return $"Copied every {SnapshotsViewModel.IntervalText(Drarimex.Core.Snapshots.AutoSaveIntervals.Normalize(cfg.IntervalMinutes))}"
                 + (cfg.CrashGuard ? " while they change. Crash guard is on."
                                   : " while they change. Crash guard is off.")
                 + (_services.Snapshots.RhinoRunning().Count > 0 ? " The Rhino plug-in is connected." : "");
        }
    }

    public string CopiesValue => Overview.Week is { Copies: > 0 } w ? w.Copies.ToString() : "–";
    public string FreedValue => Overview.Week is { BytesFreed: > 0 } w ? Format.Bytes(w.BytesFreed) : "–";

    public bool HasFixes => Fixes.Count > 0;
    public string FixesTitle => IsGaming ? "Fixes for games" : "Fixes for your work";
    public ObservableCollection<FindingItem> Fixes { get; } = new();

    public ICommand GoCommand { get; }

    private IEnumerable<GameSession> Sessions => _sessions;
    private IReadOnlyList<GameSession> _sessions = Array.Empty<GameSession>();

    /// <summary>
    /// The day difference uses local calendar dates: 0 is Today, 1 is Yesterday, anything else
    /// under 7 is the weekday name, and older dates show day and short month.
    /// </summary>
    private static string When(DateTimeOffset t) => (DateTime.Today - t.LocalDateTime.Date).Days switch
    {
        0 => "Today",
        1 => "Yesterday",
        < 7 => t.LocalDateTime.ToString("dddd"),
        _ => t.LocalDateTime.ToString("d MMM"),
    };

    public void Refresh()
    {
        // Makes sure the driver check has run before its Readiness is read.
        _drivers.EnsureChecked();

        if (IsGaming) _sessions = _services.Sessions.History;
        var work = _services.WorkModes.Settings;
        var starts = IsGaming ? work.Games : work.Creative;

        // The mode item is good only when the work mode starts by itself for this kind of work.
        Ready[0].Update((starts, starts
            ? (IsGaming ? "On, starts with each game" : "On, starts with your apps")
            : "Off"));

        Ready[1].Update(_drivers.Readiness);

        var heat = _services.HeatWatch.Latest;
        // Heat counts as cool when there is no reading, its level is 0 or less, or it is 30
        // minutes old or more. For example, level 2 read 10 minutes ago marks the item bad with
        // the reading's title.
        var cool = heat is null || heat.Level <= 0 || DateTimeOffset.Now - heat.At >= TimeSpan.FromMinutes(30);
        Ready[2].Update(cool ? (true, "Cool") : (false, heat!.Title));

        // Ping is never good or bad, so it never blocks the headline.
        if (IsGaming) Ready[3].Update(_ping.HasResult ? (null, _ping.Title) : (null, "Not checked yet"));
        else
        {
            // The system drive is good when at least 15% is free. For example, 50 GB free of 500
            // GB gives 10% free, so it is bad and the status reads 90% full.
            var drive = Overview.Profile?.Drives.FirstOrDefault(d => d.IsSystem);
            Ready[3].Update(drive is { SizeBytes: > 0 } d
                ? ((bool?)(d.FreeBytes >= d.SizeBytes * .15), $"{d.Letter} {(d.SizeBytes - d.FreeBytes) / (double)d.SizeBytes:P0} full")
                : (null, "Not scanned yet"));
        }

        // Project lines exist only on the creative page.
        if (!IsGaming) RefreshProjects();

        RefreshFixes();
        // Runs last so Headline and Subline see the updated items.
        RaiseAll();
    }

    public ObservableCollection<ProjectLine> Projects { get; } = new();

    /// <summary>
    /// Clears and rebuilds from the first four auto-save files, matching each to stored copy
    /// history by source path, ignoring case, and showing the age of its first version.
    /// </summary>
    private void RefreshProjects()
    {
        Projects.Clear();
        var history = _services.Snapshots.Store.List()
                                 .ToDictionary(f => f.Source, StringComparer.OrdinalIgnoreCase);
        // A settings file that holds no file list lists no projects, as ProjectsText reads it.
        var files = _services.Snapshots.Settings.AutoSaveFiles ?? [];
        foreach (var file in files.Take(4))
        {
            Projects.Add(new ProjectLine(
                Path.GetFileName(file),
                history.TryGetValue(file, out var f) ? $"Copied {Format.Ago(f.Versions[0].TakenAt)}" : "No copy yet",
                file));
        }
    }

    private void RefreshFixes()
    {
        Fixes.Clear();
        // Keeps only findings whose rule belongs to this page's mode.
        foreach (var fix in Overview.Findings.Where(f => WorldHome.Belongs(f.Finding.RuleId, IsGaming)))
            Fixes.Add(fix);
        // HasFixes is computed from Fixes, so it has to be raised by hand after a rebuild.
        Raise(nameof(HasFixes));
    }

    private void RaiseAll()
    {
        // Ready items and HasFixes raise their own changes, so they aren't in this list.
        foreach (var p in new[] { nameof(Headline), nameof(Subline), nameof(LastGameTitle), nameof(LastGameText),
                                   nameof(GainValue), nameof(GainText), nameof(PlayValue), nameof(HasProjects), nameof(ProjectsText),
                                   nameof(CopiesValue), nameof(FreedValue) })
            Raise(p);
    }
}

// One line of the readiness strip: a check, its state, and where to go to look at it.
public sealed class ReadyItem : ObservableObject
{
    private bool? _good;
    private string _status;

    /// <summary>
    /// The key is what GoCommand passes to the navigate callback.
    /// </summary>
    public ReadyItem(string label, string key, Action<string> navigate, bool neutral = false)
    {
        Neutral = neutral;
        _status = "";
        Label = label;
        GoCommand = new RelayCommand(() => navigate(key));
    }

    public bool Neutral { get; }

    public string Label { get; }

    public string Status
    {
        get => _status;
        private set => Set(ref _status, value);
    }

    public bool? Good
    {
        get => _good;
        // IsGood and IsBad derive from Good, so both are raised with it.
        private set
        {
            Set(ref _good, value);
            Raise(nameof(IsGood));
            Raise(nameof(IsBad));
        }
    }

    public bool IsGood => Good == true;

    public bool IsBad => Good == false;

    public string GoName => "Open " + Label;

    public ICommand GoCommand { get; }

    public void Update((bool? good, string status) state)
    {
        Good = state.good;
        Status = state.status;
    }
}

public sealed record ProjectLine(string Name, string When, string Path);
