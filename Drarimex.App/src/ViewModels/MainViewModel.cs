/*
 * Builds every page's view model once and shares them between the Gaming and Creative sides, with
 * all movement going through Navigate. The constructor registers pages with Add and tabs with Tab
 * and Sub, which fill three lookups: _pages (section key to page), _where (any key to its section
 * and tab) and _subWhere (a sub-page key to the tab holding it on each side). Navigate resolves a
 * key through these lookups. If the destination sits on the other side, it calls ChooseSide first,
 * then calls the arriving page's open or load method. ChooseSide saves the side, reshows the rail
 * and moves off any section that belongs to the side just left.
 */
using Drarimex.App.Platform;
using Drarimex.Core.Suggestions;
using System.Windows.Input;

namespace Drarimex.App.ViewModels;

public sealed class MainViewModel : ObservableObject
{
  /// <summary>
  /// The constructor sets this to the chosen side's home before anything reads it.
  /// </summary>
  private object _current = null!;
  private readonly IReadOnlyList<NavSection> _allSections;
  private Side _side;
  /// <summary>
  /// Only sections and whole pages added through Add are here; tab keys are looked up through
  /// _where instead.
  /// </summary>
  private readonly Dictionary<string, object> _pages = new();
  /// <summary>
  /// Maps a key to its section and tab. A null tab means the key is the section itself, and a tab
  /// key maps to the section holding it.
  /// </summary>
  private readonly Dictionary<string, (string Section, string? Tab)> _where = new();
  private string _currentKey = "home";
  /// <summary>
  /// A sub-page key such as "drivers" can sit under a different tab on each side, so each side
  /// keeps its own tab key here.
  /// </summary>
  private readonly Dictionary<string, Dictionary<Side, string>> _subWhere = [];
  /// <summary>
  /// Each SubPages built by Sub, paired with its side. Add reads it to learn which side a tab's
  /// members belong to, matching by reference.
  /// </summary>
  private readonly List<(Side Side, SubPages Sub)> _pendingSub = [];

  public const bool WorldHomes = true;

  public MainViewModel(AppServices services, SettingsViewModel settings)
  {
    Services = services;
    Settings = settings;

    Overview = new OverviewViewModel(services, Navigate);
    RestorePoints = new RestorePointsViewModel(services);
    Cleanup = new(services, Overview.RefreshHardwareAsync);

    TuneUp = new TuneUpViewModel(services, Overview);
    // Cleanup is built before TuneUp, so it is handed TuneUp and the settings through properties
    // afterwards.
    Cleanup.TuneUp = TuneUp;
    Cleanup.Settings = settings;
    // GameMode and WorkModes are the same view model type on opposite kinds, so both are reached
    // by the WorkModesViewModel case in Navigate.
    GameMode = new(services, () => Overview.Profile, Drarimex.Core.WorkModes.WorkModeKind.Gaming, settings, Navigate);
    Priority = new(services.WorkModes);
    WorkModes = new WorkModesViewModel(services, () => Overview.Profile, Drarimex.Core.WorkModes.WorkModeKind.Creative,
                                       settings, Navigate);
    Snapshots = new SnapshotsViewModel(services.Snapshots, services.IsDemo);
    StartupApps = new StartupAppsViewModel(services);
    Quiet = new QuietWindowsViewModel(services);
    Drivers = new DriversViewModel(services.Drivers, services.Nvidia, settings, () => Overview.Profile);
    Ping = new PingViewModel(services.Network);
    Wifi = new WifiViewModel(services, settings);
    Heat = new HeatViewModel(services, settings);
    Games = new GamesViewModel(services, () => Overview.Profile);
    Reports = new GameReportsViewModel(services.Sessions, settings);
    FpsHistory = new FpsHistoryViewModel(services);
    Storage = new StorageViewModel(services.IsDemo);
    Duplicates = new DuplicatesViewModel(services.IsDemo, services.Snapshots);
    SharedDrives = new SharedDrivesViewModel(services.IsDemo, services.Snapshots);
    // The demo recovery scan points at a folder in the temp folder that nothing of the player's is in.
    Recover = new RecoverViewModel(services.IsDemo,
      Path.Combine(Path.GetTempPath(), $"Drarimex-demo-{Environment.ProcessId}", "Recover"));
    Proof = new ProofViewModel(services, () => Overview.Profile);
    // The demo keeps its outbox in the temp folder and uses a sender that posts to no one.
    var outbox = new SuggestionOutbox(services.IsDemo
      ? Path.Combine(Path.GetTempPath(), $"Drarimex-demo-{Environment.ProcessId}", "suggestions.json")
      : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Drarimex", "suggestions.json"));
    // The real sender is used only outside the demo.
    Suggestions = new SuggestionsViewModel(outbox, services.IsDemo ? new DemoSuggestionSender()
      : new GoogleFormSender());
    // Proof starts loading here, and the constructor goes on without waiting for it.
    Overview.Proof = Proof;
    Proof.LoadAsync();

    // The same home type serves both sides; true builds the gaming one.
    Lobby = new WorldHomeViewModel(true, services, Overview, Drivers, Ping, Navigate);
    Atelier = new WorldHomeViewModel(false, services, Overview, Drivers, Ping, Navigate);
    Add("lobby", Lobby);
    Add("atelier", Atelier);
    // The Tab calls run as arguments before Add, so _where first holds ("", key) for each tab, and
    // Add then overwrites that entry with this section's key.
    Add("play", new SectionPage("play",
      Tab("gamemode", "Game mode", GameMode),
      Tab("games", "Game settings", Games),
      Tab("reports", "Game reports", Reports),
      Tab("fps", "FPS history", FpsHistory)));
    Add("network", new SectionPage("network",
      Tab("ping", "Ping check", Ping),
      Tab("wifi", "Wi-Fi", Wifi)));
    // One DoctorPage is shared by both Tune-up sections, so "doctor" ends up in _subWhere with
    // "a-tune" for Gaming and "s-tune" for Creative.
    var doctor = new DoctorPage(Overview);
    Add("arena-tune", new SectionPage("arena-tune",
      Tab("a-tune", "Refine", Sub(Side.Gaming,
        ("doctor", "Fixes", doctor),
        ("startup", "Start-up apps", StartupApps), ("quiet", "Quiet Windows", Quiet))),
      Tab("a-health", "Health", Sub(Side.Gaming,
        ("drivers", "Drivers", Drivers), ("heat", "Heat check", Heat))),
      Tab("a-history", "History", Sub(Side.Gaming,
        ("proof", "Before and after", Proof), ("restore", "Undo changes", RestorePoints)))));
    Add("create", new SectionPage("create",
      Tab("workmodes", "Work mode", WorkModes),
      Tab("snapshots", "Your projects", Snapshots),
      Tab("recover", "Recover", Recover)));
    Add("files", new SectionPage("files",
      Tab("storage", "Storage", Storage),
      Tab("duplicates", "Duplicates", Duplicates),
      Tab("shared", "Shared drives", SharedDrives)));
    Add("studio-tune", new SectionPage("studio-tune",
      Tab("s-tune", "Refine", Sub(Side.Creative,
        ("doctor", "Fixes", doctor),
        ("cleanup", "Clean up", Cleanup), ("startup", "Start-up apps", StartupApps))),
      Tab("s-health", "Health", Sub(Side.Creative,
        ("drivers", "Drivers", Drivers), ("heat", "Heat check", Heat))),
      Tab("s-history", "History", Sub(Side.Creative,
        ("proof", "Before and after", Proof), ("restore", "Undo changes", RestorePoints)))));
    // Settings and suggestions have no entry in _allSections, so Navigate never switches side to
    // reach them, and ChooseSide leaves them open.
    Add("settings", settings);
    Add("suggestions", Suggestions);

    // Each NavSection carries its side, and only these sections take part in hiding and in side
    // switching.
    _allSections =
    [
      new("lobby", "Lobby", "Your games at a glance",
        "M3,11 L12,3 L21,11 M5.5,9 L5.5,21 L18.5,21 L18.5,9 M10,21 L10,15 L14,15 L14,21", Side.Gaming),
      new("play", "Play", "Game mode, game settings, FPS",
        "M6,8 L18,8 A4,4 0 0 1 22,12 L22,14 A3.5,3.5 0 0 1 15.5,15.5 L14.5,14 L9.5,14 L8.5,15.5 A3.5,3.5 0 0 1 2,14 L2,12 A4,4 0 0 1 6,8 Z M7,10 L7,13 M5.5,11.5 L8.5,11.5 M16,11 L16,11.1 M18,12.5 L18,12.6", Side.Gaming),
      new("network", "Network", "Ping and Wi-Fi, for online games",
        "M2,9.5 A15,15 0 0 1 22,9.5 M5.2,13 A10.5,10.5 0 0 1 18.8,13 M8.4,16.5 A5.5,5.5 0 0 1 15.6,16.5 M12,20 L12,20.1", Side.Gaming),
      new("arena-tune", "Tune-up", "Fixes, drivers, heat, history",
        "M3,4 L21,4 L21,16 L3,16 Z M9,20 L15,20 M12,16 L12,20", Side.Gaming),
      new("atelier", "Atelier", "Your work at a glance",
        "M3,11 L12,3 L21,11 M5.5,9 L5.5,21 L18.5,21 L18.5,9 M10,21 L10,15 L14,15 L14,21", Side.Creative),
      new("create", "Create", "Work mode, your projects, recover",
        "M4,20 L4,16 L15,5 L19,9 L8,20 Z M13,7 L17,11 M4,20 L8,20", Side.Creative),
      new("files", "Files", "Storage and duplicates",
        "M3,6 L10,6 L12,8 L21,8 L21,19 L3,19 Z", Side.Creative),
      new("studio-tune", "Tune-up", "Clean up, drivers, heat, history",
        "M3,4 L21,4 L21,16 L3,16 Z M9,20 L15,20 M12,16 L12,20", Side.Creative),
    ];

    // The Tune-up sections are marked for as long as Overview has findings.
    Overview.Findings.CollectionChanged += (_, _) =>
    {
      foreach (var n in _allSections.Where(x => x.Key.EndsWith("-tune")))
      { n.NeedsAttention = Overview.HasFindings; }
    };

    // Any stored side other than "Creative", null included, starts on Gaming; NeedsSide stays true
    // until ChooseSide saves a side.
    _side = settings.Current.Side == "Creative" ? Side.Creative : Side.Gaming;
    Sections = _allSections;   // one rail, but it shows only the kit you have chosen
    ShowSide();
    ChooseSideCommand = new RelayCommand(p => ChooseSide(p as string == "Creative" ? Side.Creative : Side.Gaming));
    // The header switch is the same choice the side picker makes.
    SwitchSideCommand = new RelayCommand(() => ChooseSide(IsGaming ? Side.Creative : Side.Gaming));
    // The first page is set directly rather than through Navigate, so the home's side and Refresh
    // are called here by hand.
    _currentKey = HomeKey;
    _current = IsGaming ? Lobby : Atelier;
    if (_current is WorldHomeViewModel home)
    { Overview.ShowSide(IsGaming); home.Refresh(); }
    NavigateCommand = new RelayCommand(p => Navigate(p as string ?? "home"));
  }

  /// <summary>
  /// Builds the group with Navigate as each item's way back in, and records it with its side before
  /// Add reads that side.
  /// </summary>
  private SubPages Sub(Side side, params (string Key, string Label, object Page)[] pages)
  {
    var sub = new SubPages(pages.Select(p => new SubPage(p.Key, p.Label, p.Page, Navigate)).ToList());
    _pendingSub.Add((side, sub));
    return sub;
  }

  /// <summary>
  /// The entry written here is provisional; Add replaces it with the real section key once the
  /// section is added.
  /// </summary>
  private SectionTab Tab(string key, string label, object page)
  {
    _where[key] = ("", key);
    return new SectionTab(key, label, page, Navigate);
  }

  /// <summary>
  /// Registers the page under its key and maps every tab, plus every member of a tab's sub-pages,
  /// back to this section.
  /// </summary>
  private void Add(string key, object page)
  {
    _pages[key] = page;
    _where[key] = (key, null);
    if (page is not SectionPage section) { return; }
    foreach (var t in section.Tabs)
    {
      _where[t.Key] = (key, t.Key);
      // A tab whose page is itself a sub-pages contributes its members, each remembered for this side.
      if (t.Page is SubPages sub)
      {
        // First throws if the group was not recorded, so every SubPages placed in a tab must come
        // from Sub.
        var side = _pendingSub.First(p => ReferenceEquals(p.Sub, sub)).Side;
        foreach (var item in sub.Items)
        {
          // Example: "drivers" gets Gaming → "a-health" when arena-tune is added, then Creative →
          // "s-health" when studio-tune is added.
          if (!_subWhere.TryGetValue(item.Key, out var ways)) { _subWhere[item.Key] = ways = new(); }
          ways[side] = t.Key;
        }
      }
    }
  }

  public WorldHomeViewModel Lobby { get; }
  public WorldHomeViewModel Atelier { get; }

  public AppServices Services { get; }
  public OverviewViewModel Overview { get; }
  public RestorePointsViewModel RestorePoints { get; }
  public CleanupViewModel Cleanup { get; }
  public ProofViewModel Proof { get; }
  public WorkModesViewModel WorkModes { get; }
  public PriorityViewModel Priority { get; }
  /// <summary>The same Work mode page, bound to its gaming end.</summary>
  public WorkModesViewModel GameMode { get; }
  public SettingsViewModel Settings { get; }
  public SnapshotsViewModel Snapshots { get; }
  public StartupAppsViewModel StartupApps { get; }
  public QuietWindowsViewModel Quiet { get; }
  public DriversViewModel Drivers { get; }
  public PingViewModel Ping { get; }
  public WifiViewModel Wifi { get; }
  public HeatViewModel Heat { get; }
  public GamesViewModel Games { get; }
  public TuneUpViewModel TuneUp { get; }
  public GameReportsViewModel Reports { get; }
  public FpsHistoryViewModel FpsHistory { get; }
  public RecoverViewModel Recover { get; }
  public SharedDrivesViewModel SharedDrives { get; }
  public StorageViewModel Storage { get; }
  public DuplicatesViewModel Duplicates { get; }
  public SuggestionsViewModel Suggestions { get; }
  public ICommand NavigateCommand { get; }

  /// <summary>What the rail shows; each section is shown only on its own side.</summary>
  public IReadOnlyList<NavSection> Sections { get; }
  public bool IsGaming
  {
    get => _side == Side.Gaming;
    set { if (value) { ChooseSide(Side.Gaming); } }
  }

  public bool IsCreative
  {
    get => _side == Side.Creative;
    set { if (value) { ChooseSide(Side.Creative); } }
  }

  /// <summary>
  /// True until a side has been saved once.
  /// </summary>
  public bool NeedsSide => Settings.Current.Side is null;
  public ICommand ChooseSideCommand { get; }

  /// <summary>Fires after a side is chosen.</summary>
  public event Action? SideChanged;

  /// <summary>
  /// What the header button offers: from Studio it reads <c>Enter the Arena</c> over Gaming tools; from Arena, <c>Enter the
  /// Studio</c> over Creative tools.
  /// </summary>
  public ICommand SwitchSideCommand { get; }
  public string SideName => IsGaming ? "Arena" : "Studio";
  public string OtherSideText => IsGaming ? "Enter the Studio" : "Enter the Arena";
  public string OtherSideHint => IsGaming ? "Creative tools" : "Gaming tools";

  /// <summary>The key the chosen side opens at: the Lobby for Gaming and the Atelier for Creative.</summary>
  private string HomeKey => IsGaming ? "lobby" : "atelier";

  /// <summary>
  /// Example: on studio-tune with tab "s-health", choosing Gaming finds from "studio-tune" and
  /// onTab "s-health", then navigates to "a" + "-health" = "a-health". From "create" it goes to
  /// "lobby". Choosing the side already in use still saves and reshows, but does not navigate.
  /// </summary>
  public void ChooseSide(Side side)
  {
    var switching = side != _side;
    // Where the player is, before the switch moves them off it, so the matching tab on the
    // other side can be taken; anything else goes to that side's own home.
    var from = CurrentKey;
    // The tab is read before _side changes, because Navigate below reselects tabs.
    var onTab = _pages.TryGetValue(from, out var at) && at is SectionPage sp ? sp.CurrentTab.Key : null;
    _side = side;
    Settings.Save(Settings.Current with { Side = side.ToString() });
    Drivers.FollowSide(side == Side.Creative);   // each side opens on the right vendor's tab
    Theme.Accent(side);
    ShowSide();
    // IsGaming, IsCreative and the header texts all derive from _side, so each is raised by hand.
    foreach (var p in new[] { nameof(IsGaming), nameof(IsCreative), nameof(NeedsSide), nameof(SideName),
                              nameof(OtherSideText), nameof(OtherSideHint) })
    { Raise(p); }
    // A page that belongs to the other side is left for its counterpart on the side entered.
    if (switching
      && _allSections.FirstOrDefault(x => x.Key == from) is { Side: { } was } && was != side)
    { Navigate(from switch { "lobby" or "atelier" => HomeKey,
      "arena-tune" or "studio-tune" => onTab is null ? HomeKey : (side == Side.Gaming ? "a" : "s") + onTab[1..],
      _ => HomeKey }); }
    // Raised after any navigation, so handlers see the new page.
    SideChanged?.Invoke();
  }

  /// <summary>Shows only the chosen side's sections.</summary>
  private void ShowSide()
  {
    // A section with no side would show on both sides.
    foreach (var s in _allSections) { s.IsShown = s.Side is not { } side || side == _side; }
    Theme.Accent(_side);
  }

  public object CurrentPage { get => _current; private set => Set(ref _current, value); }
  public string CurrentKey { get => _currentKey; private set => Set(ref _currentKey, value); }

  /// <summary>
  /// Example: "drivers" on Creative finds _subWhere entry "s-health", which _where maps to
  /// ("studio-tune", "s-health"). The studio-tune section selects that tab, its SubPages selects
  /// "drivers", and Drivers.Open runs. CurrentKey becomes "studio-tune".
  /// </summary>
  public void Navigate(string key)
  {
    // Some destinations carry one key per side, and they are resolved here for the side in use.
    if (key is "home" or "overview") { key = HomeKey; }
    else if (key == "pc") { key = IsGaming ? "arena-tune" : "studio-tune"; }
    else if (key == "mode") { key = IsGaming ? "gamemode" : "workmodes"; }
    string? sub = null;
    if (_subWhere.TryGetValue(key, out var shared))
    {
      sub = key;
      // A key kept only on the other side, such as "cleanup" from Gaming, switches side first;
      // Keys.First is the side recorded earliest.
      if (!shared.ContainsKey(_side)) { ChooseSide(shared.Keys.First()); }
      key = shared[_side];
    }
    // A destination can be a section on the other side, and both are never shown at once: going there switches.
    if (_where.TryGetValue(key, out var loc)
        && _allSections.FirstOrDefault(x => x.Key == loc.Section) is { Side: { } wanted }
        && wanted != _side)
      { ChooseSide(wanted); }
    // An unknown key leaves the current page as it is.
    if (!_where.TryGetValue(key, out var where) || !_pages.TryGetValue(where.Section, out var page)) { return; }
    var target = page;
    if (target is SectionPage section)
    {
      // A section key with no tab keeps whichever tab was open last.
      var tab = where.Tab is null ? section.CurrentTab : section.Tabs.First(t => t.Key == where.Tab);
      section.Select(tab);
      target = tab.Page;
      if (target is SubPages g)
      {
        if (sub is not null) { g.Select(sub); }
        // With no sub key given, the group's current member is the one opened.
        target = g.CurrentPage;
      }
    }
    // Arriving at Undo changes reloads the list from the disk, since it is added to every time anything runs.
    if (target is RestorePointsViewModel restore) { restore.LoadAsync(); }
    // Before and after checks for changes on arrival, so a change made somewhere else counts straight away.
    if (target is OverviewViewModel or ProofViewModel) { Proof.CheckChangesAsync(); }
    // Arriving at Clean up reopens its report.
    if (target is CleanupViewModel cleanup) { cleanup.OpenAsync(); }
    if (target is WorkModesViewModel workModes) { workModes.Open(); }
    if (target is OverviewViewModel) { Overview.ShowSide(IsGaming); }
    if (target is WorldHomeViewModel world) { Overview.ShowSide(IsGaming); Proof.CheckChangesAsync(); world.Refresh(); }
    if (target is SnapshotsViewModel snapshots) { snapshots.Open(); }
    if (target is StartupAppsViewModel startup) { startup.Open(); }
    if (target is QuietWindowsViewModel quiet) { quiet.Open(); }
    if (target is DriversViewModel drivers) { drivers.Open(); }
    if (target is WifiViewModel wifi) { wifi.OpenAsync(); }
    // Leave runs on every navigation that does not land on Games, even when Games was not open.
    if (target is GamesViewModel games) { games.Open(); }
    else { Games.Leave(); }
    if (target is GameReportsViewModel reports) { reports.Refresh(); }
    if (target is FpsHistoryViewModel history) { history.LoadAsync(); }
    if (target is RecoverViewModel recover) { recover.LoadAsync(); }
    if (target is SharedDrivesViewModel sharedDrives) { sharedDrives.CheckAsync(); }
    // Heat is left the same way as Games whenever another page is the target.
    if (target is HeatViewModel heat) { heat.Open(); }
    else { Heat.Leave(); }
    // CurrentPage is the section page, not the tab page reached, and CurrentKey is its section
    // key.
    CurrentKey = where.Section;
    CurrentPage = page;
  }
}
