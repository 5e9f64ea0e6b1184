/*
 * Drives the overview page of the PC-tuning tool. A scan fills the Findings and Specs collections
 * and the headline texts. A running-process watcher keeps the "in use / used lately" badge current
 * and updates the profile's app list between scans. Changing or undoing a finding triggers a
 * delayed, coalesced hardware rescan. That rescan repaints Specs but leaves Findings alone. The
 * weekly recap, the shareable cards and the Game/Work side toggle all read the profile and session
 * history that these paths share, so most texts are computed properties raised by name after each
 * change.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Drarimex.App.Views;
using Drarimex.Core.Doctor;
using Drarimex.Core.Hardware;
using Drarimex.Core.Localization;
using Drarimex.Core.Recap;
using Drarimex.Core.Restore;
using Drarimex.Core.Sensors;
using Drarimex.Core.WorkModes;

namespace Drarimex.App.ViewModels;

public sealed class OverviewViewModel : ObservableObject
{
    /// <summary>
    /// Shared services: scanner, doctor, session history, work-mode controller, restore store and
    /// process watcher.
    /// </summary>
    private readonly AppServices _services;
    private readonly Action<string> _navigate;
    private readonly DispatcherTimer _clock;
    /// <summary>
    /// Stays null until the first scan succeeds; HasScanned, PcCardCommand and OnRunningChanged all
    /// key off it.
    /// </summary>
    private HardwareProfile? _profile;
    private bool _isScanning;
    private string? _message;
    /// <summary>
    /// Name of the game or catalog app running right now, or null; set by OnRunningChanged and, in
    /// demo mode, by UpdateWorkMode.
    /// </summary>
    private string? _inUse;
    /// <summary>
    /// The last app that stopped being in use and when; UpdateWorkModeBadge weighs it against the
    /// newest game session.
    /// </summary>
    private (string Name, DateTime Ended)? _lastSeen;
    private WeeklyRecap? _week;

    public ObservableCollection<SpecItem> Specs { get; } = new();
    public ObservableCollection<FindingItem> Findings { get; } = new();

    /// <summary>
    /// Replaced by UpdateWorkModeBadge, which always stores it in upper case.
    /// </summary>
    public string WorkModeBadge { get; private set; } = "GAMES · CREATIVE APPS";

    // Whether the Overview shows Game mode rather than Work mode
    private bool _gaming = true;
    public OverviewViewModel(AppServices services, Action<string> navigate)
    {
        _services = services;
        _navigate = navigate;
        // The predicate reads IsScanning, so a second scan cannot start while one runs.
        ScanCommand = new AsyncCommand(ScanAsync, () => !IsScanning);
        PcCardCommand = new AsyncCommand(ShowPcCardAsync, () => _profile is not null);
        ShareWeekCommand = new AsyncCommand(ShowWeekAsync);
        WrappedCommand = new AsyncCommand(ShowWrappedAsync);

        // Enabled only when some finding can be applied now and no scan is in progress.
        RefineAllCommand = new AsyncCommand(RefineAllAsync, () => !IsScanning && Findings.Any(f => f.CanRefineNow));
        GoCommand = new RelayCommand(p => navigate(p as string ?? "overview"));
        TakeAnotherCommand = new RelayCommand(_ =>
        {
            navigate("proof");
            // Fire-and-forget; the navigation happens first, and nothing awaits the capture here.
            if (Proof is not null) _ = Proof.TakeNowAsync();
        });
        DismissMessageCommand = new RelayCommand(() => Message = null);

        // Every 30 seconds only the relative "Last scan" text is refreshed; no rescan happens.
        _clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _clock.Tick += (_, _) => UpdateClock();
        _clock.Start();

        // Demo mode never subscribes, so the badge there comes from the scanned profile instead.
        if (!services.IsDemo)
            services.Watcher.Changed += OnRunningChanged;
        // Work mode settings may change while the Overview is open
        services.WorkModes.Changed += () => Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            // Raised through the application dispatcher with BeginInvoke, so bound texts update on
            // the UI thread even if the event fires elsewhere.
            Raise(nameof(WorkModeText)); Raise(nameof(WorkModeBadge));
        });
    }

    // When an app in the list starts or quits, the badge answers straight away
    // without another scan.
    private void OnRunningChanged(IReadOnlyList<RunningProcess> running)
    {
        // A running game always wins over an ordinary app. Among catalog apps that are not games,
        // the last one in the list is taken.
        var game = running.FirstOrDefault(GameDetector.IsGame);
        var app = running.Select(p => AppCatalog.ByExe(p.ExeName)).LastOrDefault(k => k is not null && k.Category != AppCategory.Gaming);
        // Example: with a catalog editor and a detected game both running, now is the game's name;
        // with only the editor, now is the editor's name.
        var now = game is null ? app?.Name : GameDetector.NameOf(game);
        // What was in use just ended: the badge should say so, rather than
        // fall back to the scan from hours ago
        if (now != _inUse)
        {
            // Only a real name is recorded, so going from nothing to nothing never overwrites an
            // earlier last-seen entry.
            if (_inUse is not null)
                _lastSeen = (_inUse, DateTime.Now);
            _inUse = now;
            // The watcher callback may not be on the UI thread, so the badge update is posted to
            // the dispatcher.
            Application.Current?.Dispatcher.BeginInvoke(UpdateWorkModeBadge);
        }

        // Without a profile there is no app list to update. During a scan, the scan's own result
        // will replace it.
        if (_profile is null || IsScanning) return;
        var known = running.Where(p => AppCatalog.ByExe(p.ExeName) is not null).ToList();
        var openNow = known.Select(p => AppCatalog.ByExe(p.ExeName)!.Name).ToHashSet();
        // Compares catalog names, not processes, so a second instance of an app already open
        // changes nothing.
        if (openNow.SetEquals(_openApps)) return;
        _openApps = openNow;
        // The record copy keeps every other scanned value and replaces only Apps. Processes
        // without a path are passed by executable name.
        _profile = _profile with
        {
            Apps = AppCatalog.WithRunning(_profile.Apps, known.Select(p => p.Path ?? p.ExeName), DateTime.Now)
        };
        UpdateWorkMode();
    }
    public ICommand ScanCommand { get; }
    public ICommand PcCardCommand { get; }
    public ICommand ShareWeekCommand { get; }
    public ICommand WrappedCommand { get; }
    public const bool WrappedOn = false;
    private int? WrappedYear => null;

    public string WrappedText => WrappedYear is { } y ? string.Format(Translator.T("{0} WRAPPED"), y) : "";

    public async Task ShowWrappedAsync()
    {
        if (WrappedYear is not { } year) return;
        var wrapped = await Platform.Recaps.BuildWrappedAsync(_services, year);
        var wide = await WrappedCard.RenderWideAsync(wrapped);
        var tall = await WrappedCard.RenderTallAsync(wrapped);
        new WrappedWindow(wide, tall, year, _services.IsDemo) { Owner = Application.Current.MainWindow }.Show();
    }

    // The last seven days, kept up to date while the Overview is open
    public WeeklyRecap? Week => _week;
    public event Action? WeekChanged;

    /// <summary>
    /// Below one minute of play, or with no recap, a dash is shown rather than "0".
    /// </summary>
    public string WeekPlay => Week is { PlayTime.TotalMinutes: >= 1 } w ? Format.Duration(w.PlayTime) : "–";
    public string WeekFreed => Week is { BytesFreed: > 0 } w ? Format.Bytes(w.BytesFreed) : "–";
    public string WeekChanges => Week?.Changes.ToString() ?? "–";
    public string WeekText => Week is null ? "" : Platform.Recaps.Summary(Week);

    public async Task RefreshWeekAsync()
    {
        // File-access failures keep the previous _week and raise nothing. Any other exception
        // reaches the caller.
        try { _week = await Platform.Recaps.BuildAsync(_services); }
        catch (IOException) { return; }
        catch (UnauthorizedAccessException) { return; }
        WeekChanged?.Invoke();
        Raise(nameof(WeekPlay)); Raise(nameof(WeekFreed)); Raise(nameof(WeekChanges)); Raise(nameof(WeekText));
    }

    public async Task ShowWeekAsync()
    {
        await RefreshWeekAsync();
        // Null only when no recap has ever been built, because a failed refresh keeps the last
        // one.
        if (Week is null) return;
        var data = PcCardData.FromRecap(Week);
        new PcCardWindow(await PcCard.RenderAsync(data), _services.IsDemo, "Weekly recap", "YOUR WEEK") { Owner = Application.Current.MainWindow }.Show();
    }
    public ICommand RefineAllCommand { get; }
    public ICommand GoCommand { get; }
    public ICommand TakeAnotherCommand { get; }
    public ICommand DismissMessageCommand { get; }

    public bool IsDemo => _services.IsDemo;

    public bool IsScanning
    {
        get => _isScanning;
        private set => Set(ref _isScanning, value);
    }

    public bool HasScanned => _profile is not null;
    public bool HasFindings => Findings.Count > 0;
    /// <summary>
    /// False before any scan, even though Findings is empty then too.
    /// </summary>
    public bool IsClean => HasScanned && Findings.Count == 0;

    private string _headline = "Your machine,";
    public string Headline { get => _headline; private set => Set(ref _headline, value); }

    private string _headlineAccent = "awaiting a first look.";
    public string HeadlineAccent { get => _headlineAccent; private set => Set(ref _headlineAccent, value); }

    private string _subline = "Drarimex reads your hardware and finds what is holding it back. It changes nothing until you ask.";
    public string Subline { get => _subline; private set => Set(ref _subline, value); }
    private string _lastScan = "Not scanned yet";
    public string LastScan { get => _lastScan; private set => Set(ref _lastScan, value); }

    public string? Message
    {
        get => _message;
        set { Set(ref _message, value); Raise(nameof(HasMessage)); }
    }

    public bool HasMessage => !string.IsNullOrEmpty(_message);

    private string _workModeApp = "";
    public string WorkModeApp
    {
        get => _workModeApp;
        private set => Set(ref _workModeApp, value);
    }

    public bool HasWorkModeApp => WorkModeApp.Length > 0;

    // Summary of the side the Overview is currently showing
    public string WorkModeText
    {
        get
        {
            var controller = _services.WorkModes;
            var kind = _gaming ? WorkModeKind.Gaming : WorkModeKind.Creative;
            var enabled = _gaming ? controller.Settings.Games : controller.Settings.Creative;
            // A session of the same kind as the side being shown takes precedence and shows its
            // trigger and local start time. Otherwise the text depends on whether that kind is
            // enabled in settings.
            var text = controller.Session is { } s && s.Kind == kind
                ? $"Active for {s.Trigger} since {s.Since.LocalDateTime:HH:mm}. Everything returns as it was when it closes."
                : _gaming
                    ? (enabled
                        ? "On. When a game starts, it goes first: the fastest power plan, sync apps waiting, steady Wi-Fi. All restored when it closes."
                        : "Off. Turn it on and your games go first whenever they run.")
                    : (enabled
                        ? "On. When a creative app opens, it goes first and the rest of the PC steps aside. All restored when it closes."
                        : "Off. Turn it on and your creative apps go first whenever they're open.");
            // Takes the first history entry that has frame data, skipping later sessions without
            // measurements.
            if (_gaming &&
                _services.Sessions.History.FirstOrDefault(g => g.Frames is not null) is { } last &&
                last.Frames is { } frames)
                text += $" Last measured: {last.Game}, {frames.AvgFps:0} FPS on average, {frames.Smoothness.ToLowerInvariant()}.";
            return text;
        }
    }

    public string ModeTitle => _gaming ? "Game mode" : "Work mode";
    public string ModeLink => _gaming ? "ABOUT GAME MODE" : "ABOUT WORK MODE";
    public string SideLink => _gaming ? "FPS HISTORY" : "YOUR PROJECTS";
    public string SideKey => _gaming ? "fps" : "snapshots";

    // Present the Overview as either Game mode or Work mode
    public void ShowSide(bool gaming)
    {
        // Only raises names; the texts themselves are computed on the next read from _gaming.
        _gaming = gaming;
        Raise(nameof(ModeTitle)); Raise(nameof(ModeLink));
        Raise(nameof(SideLink)); Raise(nameof(SideKey));
        Raise(nameof(WorkModeText));
    }
    static string DaysAgo(DateTime d)
    {
        // Uses calendar dates, so something that ended at 23:59 yesterday counts as one day.
        // Example: three dates back gives "3 days ago". The caller handles today itself.
        var days = (DateTime.Today - d.Date).Days;
        return days == 1 ? "yesterday" : $"{days} days ago";
    }

    public HardwareProfile? Profile => _profile;

    public ProofViewModel? Proof { get; set; }

    public async Task ScanAsync()
    {
        IsScanning = true;
        Message = null;
        Subline = "Reading the processor, graphics, memory, drives and displays…";

        try
        {
            var profile = await _services.Scanner.ScanAsync();
            // Stored before Show runs, because Show and BuildSpecs read _profile.
            _profile = profile;
            Show(_services.Doctor.Examine(profile));
        }
        catch (Exception ex)
        {
            // The previous _profile, if any, is kept, so the page still shows the last good scan.
            Message = "The scan could not finish: " + ex.Message;
            Subline = "Try scanning again. Nothing on this PC was changed.";
        }
        finally
        {
            IsScanning = false;
            // Runs on failure too, so the scan button re-enables and the timestamp stays current.
            UpdateClock();
        }
        // After a scan, the week as it stands rather than as it stood at start-up
        await RefreshWeekAsync();
    }

    private void Show(IReadOnlyList<Finding> findings)
    {
        Findings.Clear();
        var n = 0;
        foreach (var f in findings)
            Findings.Add(new FindingItem(f, Format.Numeral(++n), _services, OnFindingChanged, _navigate));

        BuildSpecs(_profile!, findings);
        // Seeds the open-app set from the scan so the watcher only rewrites the profile when the
        // set really changes.
        _openApps = _profile!.Apps.Where(a => a.IsRunning).Select(a => a.Name).ToHashSet();
        UpdateWorkMode();

        Raise(nameof(HasScanned));
        Raise(nameof(HasFindings));
        Raise(nameof(IsClean));
        UpdateHeadline();
    }

    private HashSet<string> _openApps = new();

    private void UpdateWorkMode()
    {
        // In demo mode no watcher runs, so the first app the profile marks as running stands in.
        if (_services.IsDemo && _inUse is null)
            _inUse = _profile!.Apps.FirstOrDefault(a => a.IsRunning)?.Name;
        UpdateWorkModeBadge();
    }

    private void UpdateWorkModeBadge()
    {
        // A game's own end is the freshest timestamp this badge has, and the
        // most certain one: no scan, no guess about which process anything was
        var lastSeen = _lastSeen;
        // The first history entry is taken as the newest game session. It replaces _lastSeen only
        // when it ended later.
        if (_services.Sessions.History.FirstOrDefault() is { } last &&
            (lastSeen is null || last.Ended.LocalDateTime > lastSeen.Value.Ended))
            lastSeen = (last.Game, last.Ended.LocalDateTime);
        WorkModeApp = _inUse ?? lastSeen?.Name ?? "";
        var app = _inUse;
        // Example: nothing in use and a game ended three days ago gives "NAME · USED 3 DAYS AGO".
        // After 14 days the generic badge returns.
        if (app is null && lastSeen is { } seen && (DateTime.Now - seen.Ended).TotalDays < 14)
            WorkModeBadge = seen.Ended.Date == DateTime.Today
                ? $"{seen.Name} · used today"
                : $"{seen.Name} · used {DaysAgo(seen.Ended)}";
        else if (app is null)
            WorkModeBadge = "GAMES · CREATIVE APPS";
        else
            WorkModeBadge = $"{app} in use";
        WorkModeBadge = WorkModeBadge.ToUpperInvariant();
        Raise(nameof(WorkModeBadge));
        Raise(nameof(WorkModeText));
        Raise(nameof(HasWorkModeApp));
    }

    private void OnFindingChanged()
    {
        // The result is discarded; OnFindingChanged does not wait for the proof check.
        _ = Proof?.CheckChangesAsync();
        UpdateHeadline();
        // Asks WPF to re-evaluate CanExecute, so RefineAllCommand reflects the changed findings.
        CommandManager.InvalidateRequerySuggested();

        _ = RefreshHardwareAsync();
    }

    /// <summary>
    /// _refreshing marks a pass in progress; _refreshAgain records requests that arrive during it.
    /// </summary>
    bool _refreshing, _refreshAgain;

    // Rescans the hardware after a short pause and repaints the Overview;
    // a request that arrives meanwhile runs the rescan once more
    public async Task RefreshHardwareAsync()
    {
        if (_services.IsDemo) return;
        // Any number of requests during a pass collapse into a single extra pass.
        if (_refreshing) { _refreshAgain = true; return; }
        _refreshing = true;
        try
        {
            do
            {
                // Cleared before the delay, so a request during this pass's delay or scan triggers
                // one more loop.
                _refreshAgain = false;
                // The 1.5-second pause lets the system settle after a change before it is
                // measured.
                await Task.Delay(1500);
                var profile = await _services.Scanner.ScanAsync();
                // Keeps the app list from the current profile, which OnRunningChanged maintains,
                // so a rescan does not undo it.
                _profile = profile with { Apps = _profile?.Apps ?? profile.Apps };
                // Only Specs is rebuilt here. Findings and their done states are left as they are.
                BuildSpecs(profile, _services.Doctor.Examine(profile));
                UpdateClock();
            } while (_refreshAgain);
        }
        catch (Exception) { }
        finally { _refreshing = false; }
    }
    private void UpdateHeadline()
    {
        // Open means not yet done, whether or not it can be applied automatically.
        var open = Findings.Where(f => !f.IsDone).ToList();
        var refinable = open.Count(f => f.CanRefineNow);

        if (open.Count == 0)
        {
            Headline = "Your machine,";
            HeadlineAccent = "in fine form.";
            // Telling the two cases apart needs the full count: no findings at all versus all of
            // them done.
            Subline = Findings.Count == 0
                ? "Nothing is holding this PC back. Scan again after new hardware or drivers."
                : "Every refinement is made. Each one can be undone under Tune-up › History › Undo changes.";
            return;
        }

        Headline = "Your machine,";
        HeadlineAccent = "refined.";
        var lead = Format.Count(open.Count) + " refinement" + (open.Count == 1 ? "" : "s") + " found.";
        // Example: three open findings with one refinable gives the lead for three followed by
        // "One can be made now, and undone at any time."
        Subline = refinable switch
        {
            0 => open.Count == 1 ? $"{lead} It comes with clear steps; Drarimex changes nothing on its own."
                                 : $"{lead} Each comes with clear steps; Drarimex changes nothing on its own.",
            1 => $"{lead} One can be made now, and undone at any time.",
            _ => $"{lead} {Format.Count(refinable)} can be made now, each one reversible."
        };
    }

    private async Task RefineAllAsync()
    {
        // A snapshot list, because refining changes CanRefineNow while the loop runs. The first
        // failure stops the rest.
        foreach (var f in Findings.Where(f => f.CanRefineNow).ToList())
        {
            await f.RefineAsync();
            if (f.Error is not null) break;
        }
    }

    private async Task ShowPcCardAsync()
    {
        if (_profile is null) return;
        // Counts only restore entries that have not been undone and can still be undone.
        var changes = (await _services.Store.ListAsync()).Count(p => p.UndoneAt is null && p.CanUndo);
        var data = PcCardData.From(_profile, _services.Sessions.History, changes);
        new PcCardWindow(await PcCard.RenderAsync(data), _services.IsDemo, "Hallmark", "YOUR HALLMARK") { Owner = Application.Current.MainWindow }.Show();
    }

    // A compact readout of what was found: live numbers, not marketing copy
    private void BuildSpecs(HardwareProfile p, IReadOnlyList<Finding> findings)
    {
        // True when any finding's rule ID starts with one of the prefixes; used to flag a spec
        // line.
        bool HasFinding(params string[] prefixes) =>
            findings.Any(f => prefixes.Any(f.RuleId.StartsWith));

        Specs.Clear();
        // A core count of zero leaves the detail line empty.
        Specs.Add(new SpecItem("PROCESSOR", Format.CpuName(p.Cpu.Name),
            p.Cpu.Cores > 0 ? $"{p.Cpu.Cores} cores · {p.Cpu.Threads} threads" : "", false, isFirst: true));

        var gpu = p.PrimaryGpu;
        var age = gpu?.DriverAgeDays(DateTime.Today);
        Specs.Add(new SpecItem("GRAPHICS", gpu is null ? "Not found" : Format.GpuName(gpu.Name),
            GpuNote(gpu, age), HasFinding("gpu-"), isFirst: false));

        var m = p.Memory;
        // Trim drops the trailing space when the memory type is empty. Math.Max keeps the slot
        // count from showing fewer slots than fitted modules.
        Specs.Add(new SpecItem("MEMORY", $"{m.TotalGb:0} GB {m.Type}".Trim(),
            m.ConfiguredMts > 0 ? $"{m.ConfiguredMts} MT/s · {m.ModuleCount} of {Math.Max(m.SlotCount, m.ModuleCount)} slots" : "",
            HasFinding("ddr", "single-channel", "low-memory"), isFirst: false));

        // The system drive comes first, then the rest by letter. A drive is flagged when it is the
        // system drive, at least 90% full or reported unhealthy. It is also flagged when any drive
        // finding exists, which flags every drive.
        var drives = p.Drives.OrderByDescending(d => d.IsSystem).ThenBy(d => d.Letter).Select(d =>
            new SpecItem.Page(
                $"{Format.Size(d.SizeGb)} {Format.Media(d.Media)}",
                $"{d.Letter} {d.UsedPercent:0}% full",
                d.IsSystem || d.UsedPercent >= 90 || d.Health is "Warning" or "Unhealthy" || HasFinding("drive-", "system-drive")))
            .ToList();
        Specs.Add(new SpecItem("STORAGE", drives, isFirst: false));

        // Falls back to the first display when none is marked primary.
        var display = p.Displays.FirstOrDefault(d => d.IsPrimary) ?? p.Displays.FirstOrDefault();
        Specs.Add(new SpecItem("DISPLAY", display is null ? "Not found" : $"{display.Width} × {display.Height}",
            display is null ? "" : display.CurrentHz < display.MaxHz ? $"{display.CurrentHz} of {display.MaxHz} Hz" : $"{display.CurrentHz} Hz, full refresh",
            HasFinding("display-"), isFirst: false));
    }

    private void UpdateClock()
    {
        if (_profile is not null)
            LastScan = "Last scan · " + Format.Ago(_profile.ScannedAt);
    }

    internal static string? GpuNote(GpuInfo? gpu, int? age)
    {
        // Only NVIDIA GPUs get a release name from the driver version.
        var marketing = gpu?.Vendor == GpuVendor.Nvidia ? NvidiaDriver.Release(gpu.DriverVersion) : null;
        // Example: 75 days gives "2 months old" through integer division. Anything under 31 days
        // reads "this month".
        var aged = age is { } d
            ? d < 31 ? "this month" : d < 60 ? "1 month old" : $"{d / 30} months old"
            : null;
        // Joins whichever parts exist, so with neither the note is empty.
        return (marketing, aged) switch
        {
            (null, null) => "",
            (null, not null) => "Driver " + aged,
            (not null, null) => "Driver " + marketing,
            (not null, not null) => $"Driver {marketing} · {aged}"
        };
    }
}
