/*
 * Builds, once, the full set of services the views use, picking between a demo set and a live set
 * wired to Windows. Both sets share one DoctorEngine built from the built-in rule set. Several
 * objects are created before the initialiser so that one instance can go to more than one
 * consumer. The restore point store goes to both FixRunner and Store, and the startup list,
 * quiet-windows service, game settings service and network probe each go to their fix or undo
 * handler and to the property a view reads. Two nested classes at the end give the demo scanner
 * and cleaner their canned results.
 */
using System;
using System.Linq;
using Drarimex.App.Platform;
using Drarimex.Core.Cleanup;
using Drarimex.Core.Doctor;
using Drarimex.Core.Hardware;
using Drarimex.Core.Proof;
using Drarimex.Core.Quiet;
using Drarimex.Core.Restore;
using Drarimex.Core.Sensors;
using Drarimex.Core.Snapshots;
using Drarimex.Core.WorkModes;

namespace Drarimex.App;

/// <summary>
/// Everything the views need, built once at startup. Demo mode swaps in fakes
/// and a throwaway store - nothing it does touches the real machine.
/// </summary>
public sealed class AppServices
{
    /// <summary>
    /// Every service is required, so an object initialiser that leaves one out fails to compile;
    /// both branches of Create set all of them.
    /// </summary>
    public required IHardwareScanner Scanner { get; init; }
    public required DoctorEngine Doctor { get; init; }
    public required FixRunner Fixes { get; init; }
    public required QuietWindows Quiet { get; init; }
    public required RestorePointStore Store { get; init; }
    public required ICleaner Cleaner { get; init; }
    public required IRecycleBin RecycleBin { get; init; }
    public required ProofStore Proof { get; init; }
    public required IProofProbe ProofProbe { get; init; }
    public required WorkModeController WorkModes { get; init; }
    public required ProcessWatcher Watcher { get; init; }
    public required GameSessionService Sessions { get; init; }
    public required IWindowInfo Windows { get; init; }
    public required SnapshotService Snapshots { get; init; }
    public required ILeftoverCleaner Leftovers { get; init; }
    public required IStartupApps StartupApps { get; init; }
    /// <summary>
    /// A factory rather than an instance, so each caller builds its own sensor object.
    /// </summary>
    public required Func<IHeatSensors> HeatSensors { get; init; }
    public required HeatWatchService HeatWatch { get; init; }
    public required GameSettingsService Games { get; init; }
    public required IDriverUpdates Drivers { get; init; }
    public required INvidiaDrivers Nvidia { get; init; }
    public required INetworkProbe Network { get; init; }
    public required IHomeNetwork Home { get; init; }

    /// <summary>
    /// Not required and false by default; only the demo branch sets it.
    /// </summary>
    public bool IsDemo { get; init; }

    /// <summary>
    /// The demo branch returns early, so the live objects below are never created in demo mode.
    /// </summary>
    public static AppServices Create(bool demo)
    {
        var doctor = new DoctorEngine(RuleSet.BuiltIn());

        if (demo)
        {
            // The process id keeps two demo instances from sharing files; restore points, proof,
            // work modes, games, sessions, FPS history and snapshots all write under this folder.
            var folder = Path.Combine(Path.GetTempPath(), "Drarimex-demo-" + Environment.ProcessId);
            var store = new RestorePointStore(folder);

            // The in-memory registry starts with "TaskbarDa" in its Protected set.
            var registry = new MemoryRegistry { Protected = { "TaskbarDa" } };
            // This instance goes to both QuietWindowsFix and the Quiet property, so undo and the
            // view act on the same in-memory registry.
            var quiet = new QuietWindows(registry);
            var startup = new SampleStartupApps();
            // Passed to GameSettingsService.Undo, and its Boost goes to RobloxBoostService.Undo,
            // so both handlers work on this one service.
            var games = new GameSettingsService(demo: true, Path.Combine(folder, "Games"));
            // Shared by WifiPowerFix and the Network property, so a Wi-Fi power change made by the
            // fix is seen by the network view.
            var probe = new DemoNetworkProbe();

            // The demo handler list matches the live list entry for entry, except that a DemoFix
            // with id "set-refresh-rate" takes the place of RefreshRateFix.
            return new AppServices
            {
                IsDemo = true,
                Scanner     = new SampleScanner(),
                Doctor      = doctor,
                Store       = store,
                Fixes       = new FixRunner(
                    new IFixHandler[]
                    {
                        new DemoFix("set-refresh-rate", "Display refresh rate"),
                        new StartupAppFix(startup),
                        new GameSettingsService.Undo(games),
                        new QuietWindowsFix(quiet),
                        new WifiPowerFix(probe),
                        new RobloxBoostService.Undo(games.Boost),
                    },
                    store),
                Quiet       = quiet,
                Games       = games,
                Drivers     = new DemoDriverUpdates(),
                Nvidia      = new DemoNvidiaDrivers(),
                Network     = probe,
                Home        = new DemoHomeNetwork(),
                StartupApps = startup,
                HeatSensors = () => new DemoHeatSensors(),
                HeatWatch   = new HeatWatchService(() => new DemoHeatSensors(), demo: true),
                Cleaner     = new SampleCleaner(),
                RecycleBin  = new DemoRecycleBin(),
                Proof       = new ProofStore(Path.Combine(folder, "proof.json")),
                ProofProbe  = new DemoProofProbe(),
                WorkModes   = new WorkModeController(new DemoWorkModeSystem(), new WorkModeStore(folder)),
                Watcher     = new ProcessWatcher(demo: true),
                Sessions    = new GameSessionService(
                                 () => new DemoHeatSensors(),
                                 new GameSessionStore(Path.Combine(folder, "game-sessions.json")),
                                 new DemoFpsAccess(),
                                 demo: true,
                                 new FpsHistoryStore(Path.Combine(folder, "fps-history.json"))),
                Windows     = new DemoWindowInfo(),
                Leftovers   = new SampleLeftoverCleaner(),
                Snapshots   = new SnapshotService(new SnapshotSettingsStore(Path.Combine(folder, "snapshot-settings.json")),
                                                  demo: true, Path.Combine(folder, "Snapshots")),
            };
        }

        // Live restore points go to the store's default folder, and this same store is handed to
        // FixRunner below.
        var liveStore = new RestorePointStore(RestorePointStore.DefaultFolder);
        var liveQuiet = new QuietWindows(new WindowsUserRegistry());
        // Created before the initialiser because the leftover cleaner's lambda reads
        // Settings.Folders from it each time it is called, so later changes to the snapshot folder
        // list reach the cleaner.
        var liveSnapshots = new SnapshotService(new SnapshotSettingsStore(SnapshotSettingsStore.DefaultFile), demo: false, demoRoot: "");

        // Built once and shared by the fix handler and the startup apps view -
        // the list apply/undo rewrites has to be the list the view shows.
        var liveStartup = new WindowsStartupApps();
        // Shared by GameSettingsService.Undo and, through Boost, RobloxBoostService.Undo, as in
        // the demo branch.
        var liveGames = new GameSettingsService(demo: false, folder: "");
        var liveProbe = new WindowsNetworkProbe();

        return new AppServices
        {
            Scanner     = new WmiHardwareScanner(),
            Doctor      = doctor,
            Store       = liveStore,
            Fixes       = new FixRunner(
                              new IFixHandler[]
                              {
                                  new RefreshRateFix(),
                                  new StartupAppFix(liveStartup),
                                  new GameSettingsService.Undo(liveGames),
                                  new QuietWindowsFix(liveQuiet),
                                  new WifiPowerFix(liveProbe),
                                  new RobloxBoostService.Undo(liveGames.Boost),
                              },
                              liveStore),
            Quiet       = liveQuiet,
            Games       = liveGames,
            Drivers     = new WindowsDriverUpdates(),
            Nvidia      = new WindowsNvidiaDrivers(),
            Network     = liveProbe,
            Home        = new WindowsHomeNetwork(),
            StartupApps = liveStartup,
            HeatSensors = () => new WindowsHeatSensors(),
            HeatWatch   = new HeatWatchService(() => new WindowsHeatSensors(), demo: false),
            Cleaner     = new FileCleaner(CleanupCatalog.ForCurrentUser()),
            RecycleBin  = new WindowsRecycleBin(),
            Proof       = new ProofStore(ProofStore.DefaultFile),
            ProofProbe  = new WindowsProofProbe(),
            WorkModes   = new WorkModeController(new WindowsWorkModeSystem(), new WorkModeStore(WorkModeStore.DefaultFolder)),
            Watcher     = new ProcessWatcher(demo: false),
            Sessions    = new GameSessionService(
                             () => new WindowsHeatSensors(),
                             new GameSessionStore(GameSessionStore.DefaultFile),
                             new WindowsFpsAccess(),
                             demo: false,
                             new FpsHistoryStore(FpsHistoryStore.DefaultFile)),
            Windows     = new WindowsWindowInfo(),
            Snapshots   = liveSnapshots,
            Leftovers   = new WindowsLeftoverCleaner(() => liveSnapshots.Settings.Folders),
        };
    }

    /// <summary>
    /// Returns the same sample profile on every scan, stamped with today's date.
    /// </summary>
    private sealed class SampleScanner : IHardwareScanner
    {
        /// <summary>
        /// Passing ct to Task.Delay means a cancelled scan throws TaskCanceledException and returns
        /// no profile.
        /// </summary>
        public async Task<HardwareProfile> ScanAsync(CancellationToken ct = default)
        {
            await Task.Delay(900, ct); // let the view show its reading state
            return SampleProfiles.CreatorDesktop(DateTime.Today);
        }
    }

    // Sizes drop to zero as items are cleaned, so the headline reads true in the demo.
    private sealed class SampleCleaner : ICleaner
    {
        /// <summary>
        /// Keyed by category Id. EstimateAsync indexes it directly, so every id that
        /// CleanupCatalog.ForWindows returns must have an entry here or a KeyNotFoundException is
        /// thrown.
        /// </summary>
        private readonly Dictionary<string, (long bytes, int files)> _sizes = new()
        {
            ["adobe-media-cache"] = (7_301_444_403L, 2_184),
            ["temp"]              = (2_254_857_830L, 11_920),
            ["browser"]           = (1_503_238_553L, 8_431),
            ["crash"]             = (  398_458_880L,    37),
            ["shader"]            = (1_181_116_006L, 4_502),
        };

        /// <summary>
        /// Cancellation during the delay throws before any estimate is built.
        /// </summary>
        public async Task<IReadOnlyList<CleanupEstimate>> EstimateAsync(CancellationToken ct = default)
        {
            await Task.Delay(700, ct);
            // Fixed example paths stand for the user's AppData and Temp folders; each estimate
            // shows the category's first root with "*" replaced by "Default".
            var categories = CleanupCatalog.ForWindows(@"C:\Users\you\AppData\Local", @"C:\Users\you\AppData\Roaming", @"C:\Users\you\AppData\Local\Temp");
            return categories
                .Select(c => new CleanupEstimate(c, [c.Roots[0].Replace("*", "Default")], _sizes[c.Id].bytes, _sizes[c.Id].files))
                .ToList();
        }

        /// <summary>
        /// Ids not present in _sizes are ignored, so an empty or unknown set frees 0 bytes and 0
        /// files.
        /// </summary>
        public async Task<CleanupResult> CleanAsync(IReadOnlyCollection<string> ids, CancellationToken ct = default)
        {
            await Task.Delay(1200, ct);
            // ToList copies the matches before the loop below writes to _sizes; enumerating the
            // dictionary while changing it would throw InvalidOperationException.
            var cleaned = _sizes.Where(s => ids.Contains(s.Key)).ToList();
            // Names come from the catalogue entries whose Id is in ids. For example, cleaning
            // "temp" and "crash" reports 2,254,857,830 + 398,458,880 = 2,653,316,710 bytes and
            // 11,920 + 37 = 11,957 files.
            var freed = new CleanupResult(cleaned.Sum(s => s.Value.bytes), cleaned.Sum(s => s.Value.files),
                0,
                CleanupCatalog.ForWindows("a","b","c").Where(c => ids.Contains(c.Id)).Select(c => c.Name).ToList());
            // The result is built before zeroing, so it reports the sizes as they were; cleaning
            // the same ids again reports zero, and so does a fresh estimate.
            foreach (var (id,_) in cleaned) _sizes[id] = (0, 0);
            return freed;
        }
    }
}
