/*
 * Copies design project files into a timestamped store in the background. File-system watchers, an
 * interval clock, a crash guard fed from the app's process samples and one-off scans of
 * recent-file lists all add paths to one shared pending map, which holds a due time and a retry
 * count for each path. A two-second dispatcher tick takes what has come due and, on network paths
 * when OnlyMine is on, first checks that this machine worked on the file. The tick then copies
 * through the store, retries failures and prunes to the size budget. The design program is reached
 * through request and answer files in its plug-in folder, and its answered copies are adopted on
 * every tick. Start must be called before anything is watched, and Update replaces the settings
 * and rebuilds the watchers.
 */
using Drarimex.Core.Snapshots;
using Drarimex.Core.WorkModes;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Threading;

namespace Drarimex.App.Platform;

/// <summary>
/// Keeps copies of project files while the user keeps working, without any command, so there
/// is something to return to when a long run crashes.
///
/// It lives on the foreground app's dispatcher timer: file events fill a small map of paths
/// that are due, and each tick copies what has come due.
/// </summary>
public sealed class SnapshotService : IDisposable
{
    private readonly SnapshotSettingsStore _settingsStore;
    private readonly bool _demo;
    private readonly string _demoRoot;
    private readonly List<FileSystemWatcher> _watchers = [];
    /// <summary>
    /// Maps each path to the time it becomes due and how many failed copies it has had. Watcher
    /// threads, background tasks and the dispatcher all fill it, so every read and write takes
    /// lock(_pending), which also guards _keepNow. Keys compare without case, so C:\A.3dm and
    /// c:\a.3dm share one entry.
    /// </summary>
    private readonly Dictionary<string, (DateTime Due, int Attempts)> _pending = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// File events only schedule copies; each tick drains what has come due.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// MinValue makes the first tick prune, because more than an hour has then always passed.
    /// </summary>
    private DateTime _lastPrune = DateTime.MinValue;
    /// <summary>
    /// Starting at construction time puts the first place check a minute after the service is made,
    /// after Start has already watched the places once.
    /// </summary>
    private DateTime _lastPlaceCheck = DateTime.Now;
    /// <summary>
    /// The tick handler is async, so while one tick awaits the next can start; this flag makes that
    /// second tick return at once.
    /// </summary>
    private bool _working;
    /// <summary>
    /// Holds the places the current watchers cover; Rewatch replaces it wholesale and CheckPlaces
    /// compares a fresh Places against it.
    /// </summary>
    private HashSet<string> _watched = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds network paths that Saw found were worked on here; WorkAsync removes each one when it
    /// uses it, so each answer counts once. The same lock also guards _recent.
    /// </summary>
    private readonly HashSet<string> _mine = new(StringComparer.OrdinalIgnoreCase);
    private (DateTime At, List<string> Names) _recent = (DateTime.MinValue, []);
    /// <summary>
    /// Records the last interval copy time per auto-save file; a file absent here has not had its
    /// first pass yet.
    /// </summary>
    private readonly Dictionary<string, DateTime> _autoSaved = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Marks paths copied with keep set and without the ownership check: crash-guard and interval
    /// copies. An entry leaves together with its pending entry.
    /// </summary>
    private readonly HashSet<string> _keepNow = new(StringComparer.OrdinalIgnoreCase);
    private readonly CrashGuard _guard = new();
    private readonly CrashSampler _sampler = new();

    /// <summary>
    /// Settings are loaded here so they can be shown before Start; nothing is watched and the timer
    /// does not run yet.
    /// </summary>
    internal SnapshotService(SnapshotSettingsStore settingsStore, bool demo, string demoRoot)
    {
        _settingsStore = settingsStore;
        _demo = demo;
        _demoRoot = demoRoot;
        Settings = settingsStore.Load();
        _timer.Tick += async (_, _) => await WorkAsync();
    }

    public SnapshotSettings Settings { get; private set; }

    /// <summary>
    /// Names the plug-in folder under local application data; requests are written there and
    /// answers are read from there.
    /// </summary>
    public static string RhinoFolder => RhinoLink.Folder(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));

    public bool DemoRhinoAdded { get; set; }

    /// <summary>
    /// Outside demo mode the running instances come from the plug-in folder, each checked with
    /// IsAlive. In demo mode one made-up instance with one open model is reported once
    /// DemoRhinoAdded is set, and an empty list otherwise.
    /// </summary>
    public IReadOnlyList<RhinoLink.PlugIn> RhinoRunning()
    {
        if (!_demo)
        {
            return RhinoLink.Running(RhinoFolder, IsAlive);
        }

        return DemoRhinoAdded
            ? [new RhinoLink.PlugIn(7101, "8.26", "net7", ["C:\\Users\\you\\Documents\\Rhino projects\\Pavilion facade.3dm"])]
            : [];
    }

    /// <summary>
    /// A process id that no longer exists, or one that cannot be queried, counts as not alive
    /// instead of failing the listing.
    /// </summary>
    private static bool IsAlive(int pid)
    {
        try { using var process = Process.GetProcessById(pid); return !process.HasExited; }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or Win32Exception)
        { return false; }
    }

    /// <summary>
    /// Each read builds a new store on the current root: the demo root, else the chosen root, else
    /// SnapshotStore.DefaultRoot.
    /// </summary>
    public SnapshotStore Store => new(_demo ? _demoRoot : (Settings.Root ?? SnapshotStore.DefaultRoot));
    public string? LastActivity { get; private set; }
    public string? LastGuard { get; private set; }
    public event Action? Changed;

    /// <summary>
    /// In demo mode sample copies, settings and a guard message are created, and neither watchers
    /// nor the timer start, so nothing real is read or copied. Otherwise the watchers are built
    /// before the timer starts.
    /// </summary>
    public void Start()
    {
        if (_demo)
        {
            DemoSnapshots.Create(_demoRoot);
            Settings = DemoSnapshots.Settings;
            LastGuard = $"{DateTime.Now.AddMinutes(-26):HH:mm} · Rhino had been working much longer than usual: copied Pavilion facade.3dm and Rhino's AutoSave.";
            Changed?.Invoke();
            return;
        }

        Rewatch();
        _timer.Start();
    }

    public void Update(SnapshotSettings settings)
    {
        // Collects folders that are in the new list but not in the old one, compared without case;
        // dropping a folder adds nothing here.
        var added = settings.Folders.Except(Settings.Folders, StringComparer.OrdinalIgnoreCase).ToList();
        var turnedOn = settings.Enabled && !Settings.Enabled;
        // True only when the new settings are on and everywhere while the old ones were off or not
        // everywhere. For example, going from on and everywhere to on and everywhere gives false,
        // so a mere folder edit does not rescan.
        var turnedEverywhere = settings.Enabled && settings.Everywhere && (!Settings.Enabled || !Settings.Everywhere);
        Settings = settings;
        if (!_demo)
        {
            _settingsStore.Save(settings);
            Rewatch();
            // Turning on searches every chosen folder; otherwise only the newly listed ones are
            // searched. ToList copies the list before the background task runs.
            var toSearch = (turnedOn ? settings.Folders : added).ToList();
            // Walking folders can take long, so it runs off the dispatcher; this is why
            // QueueRecent locks _pending.
            Task.Run(() =>
            {
                foreach (var folder in toSearch)
                {
                    QueueRecent(folder); // adding, or turning on, counts back too
                }
            });
            if (turnedEverywhere)
            {
                Task.Run(() => QueueRecentlyOpened()); // the WHOLE computer — the recency lists, not a walk of it
            }
        }

        Changed?.Invoke();
    }

    /// <summary>
    /// Each folder is looked at once, now: any project file written in the last 3 days is queued
    /// for copying.
    /// </summary>
    public void QueueRecent(string folder)
    {
        // The check is made at call time, so a background search that starts after the service is
        // turned off adds nothing.
        if (!Settings.Enabled || !Directory.Exists(folder))
        {
            return;
        }

        try
        {
            // A file last written 2 days ago is queued; one written 4 days ago is not.
            var cutoff = DateTime.Now.AddDays(-3);
            // IgnoreInaccessible skips folders that refuse listing instead of ending the whole
            // walk.
            foreach (var path in Directory.EnumerateFiles(folder, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }))
            {
                if (SnapshotRules.IsProjectFile(path) && File.GetLastWriteTime(path) > cutoff)
                {
                    lock (_pending)
                    {
                        _pending[path] = (DateTime.Now, 0); // due now
                    }
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // a folder that moved or went away costs nothing
        }
    }

    /// <summary>
    /// "Everywhere" has no folder to walk, so the project files opened recently are queued
    /// instead: Windows' recent items, Rhino's own lists and Blender's recent files.
    /// </summary>
    private void QueueRecentlyOpened()
    {
        var cutoff = DateTime.Now.AddDays(-3);
        // Duplicates across the sources are removed first, so each path is checked once.
        foreach (var path in RecentProjectFiles().Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                // The everywhere skip list applies because no chosen folder is involved here.
                // File.Exists drops entries for files that have since moved. The try sits inside
                // the loop, so one bad path ends only its own check.
                if (SnapshotRules.IsProjectFile(path) && !SnapshotPlaces.IsSkippedWhenEverywhere(path)
                    && File.Exists(path) && File.GetLastWriteTime(path) > cutoff)
                {
                    lock (_pending)
                    {
                        _pending[path] = (DateTime.Now, 0);
                    }
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
            {
                // a projects folder that went offline crashing this pass would silence the others
            }
        }
    }

    /// <summary>
    /// Local files never need the check, so WorkAsync copies them without testing ownership.
    /// </summary>
    private bool NeedsOwnerCheck(string path) => Settings.OnlyMine && IsNetwork(path);

    /// <summary>
    /// Remove both tests the path and consumes the mark, so a path proven mine at event time skips
    /// the slower check once; a later change must prove it again.
    /// </summary>
    private bool IsKnownMine(string path)
    {
        lock (_mine)
        {
            return _mine.Remove(path);
        }
    }

    /// <summary>
    /// A path starting with two backslashes is a UNC share; otherwise the drive type of its root
    /// decides. A relative path has an empty root, which DriveInfo rejects with ArgumentException,
    /// so it counts as local.
    /// </summary>
    public static bool IsNetwork(string path)
    {
        if (path.StartsWith("\\\\"))
        {
            return true;
        }

        try
        {
            return new DriveInfo(Path.GetPathRoot(path)!).DriveType == DriveType.Network;
        }
        catch (Exception e) when (e is ArgumentException or IOException)
        {
            return false;
        }
    }

    /// <summary>Whether this machine works on the file, judged by window titles and recent-item names.</summary>
    private bool WorkedOnHere(string path)
    {
        // Every call reads all visible window titles, which is why WorkAsync runs it off the
        // dispatcher.
        return SnapshotOwnership.IsMine(path, WindowTitles(), RecentNames());
    }

    /// <summary>
    /// Names of the recent-items shortcuts of the last 30 days, cached for a minute.
    /// </summary>
    private List<string> RecentNames()
    {
        // Within a minute of the last read the cached list is returned unchanged; otherwise the
        // Recent folder is listed again.
        lock (_mine)
        {
            if (DateTime.Now - _recent.At < TimeSpan.FromMinutes(1))
            {
                return _recent.Names;
            }

            var names = new List<string>();
            try
            {
                var recent = Environment.GetFolderPath(Environment.SpecialFolder.Recent);
                if (Directory.Exists(recent))
                {
                    // The shortcut for model.3dm is named model.3dm.lnk, so the name without
                    // extension is model.3dm. Only shortcuts written in the last 30 days count.
                    names = new DirectoryInfo(recent).GetFiles("*.lnk")
                        .Where(f => f.LastWriteTime > DateTime.Now.AddDays(-30))
                        .Select(f => Path.GetFileNameWithoutExtension(f.Name)).ToList();
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // a profile that cannot be listed has only its own title to go on, and that survives
            }

            // A failed read still stores the time with an empty list, so the folder is not listed
            // again for a minute.
            _recent = (DateTime.Now, names);
            return names;
        }
    }

    /// <summary>
    /// Lists the titles of visible top-level windows through EnumWindows; returning true from the
    /// callback keeps the enumeration going. Windows with empty titles are left out, and a title
    /// longer than the 1024-character buffer is cut short.
    /// </summary>
    private static List<string> WindowTitles()
    {
        var titles = new List<string>();
        EnumWindows((hwnd, _) =>
        {
            if (!IsWindowVisible(hwnd))
            {
                return true;
            }

            var title = new StringBuilder(1024);
            if (GetWindowText(hwnd, title, title.Capacity) > 0)
            {
                titles.Add(title.ToString());
            }

            return true;
        }, 0);
        return titles;
    }

    private delegate bool EnumProc(IntPtr hwnd, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumProc proc, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr hwnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr hwnd, StringBuilder text, int max);

    /// <summary>
    /// The fixed drives when watching everywhere, then the chosen folders that exist.
    /// </summary>
    private List<string> Places()
    {
        // Whole fixed drives are included only when watching everywhere, and the chosen folders
        // that exist are added in either case. Distinct keeps a folder equal to a drive root, such
        // as C:\, from being watched twice.
        var wanted = Settings.Enabled && Settings.Everywhere ? Drives() : [];
        return wanted.Concat(Settings.Folders.Where(SafeExists)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// This is the filter in Places, so a folder that cannot be checked is left out instead of
    /// failing the whole list.
    /// </summary>
    private static bool SafeExists(string folder)
    {
        try { return Directory.Exists(folder); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    private void CheckPlaces()
    {
        // Runs at most once a minute, and only while on, to notice drives attached or removed and
        // shares that have come back.
        if (!Settings.Enabled || DateTime.Now - _lastPlaceCheck < TimeSpan.FromMinutes(1))
        {
            return;
        }

        _lastPlaceCheck = DateTime.Now;
        // Listing drives and testing folders can stall on an offline share, so this work runs in
        // the background.
        Task.Run(() =>
        {
            var now = Places();
            // An equal count with every current place already watched means nothing changed;
            // drives C and D against watched C and D return here.
            if (now.Count == _watched.Count && now.All(_watched.Contains))
            {
                return;
            }

            // Only chosen folders are searched for recent work; a newly attached drive is watched
            // but not walked.
            var newFolders = Settings.Folders.Where(f => now.Contains(f) && !_watched.Contains(f)).ToList();
            // The watchers are rebuilt on the dispatcher thread, where Start and Update also
            // rebuild them.
            _timer.Dispatcher.BeginInvoke(Rewatch);
            foreach (var folder in newFolders)
            {
                QueueRecent(folder); // an added or reconnected location gets its recent work copied
            }
        });
    }

    /// <summary>
    /// Returns the roots of fixed, ready drives, such as C:\; removable, optical and network drives
    /// are left out.
    /// </summary>
    public static IReadOnlyList<string> Drives()
    {
        try
        {
            return DriveInfo.GetDrives()
                .Where(d => d.DriveType is DriveType.Fixed && d.IsReady)
                .Select(d => d.RootDirectory.FullName).ToList();
        }
        catch (IOException)
        {
            return [];
        }
    }

    /// <summary>
    /// A folder that disappears — a network share that drops out — fires an error and stops
    /// watching entirely, so the watchers are made again half a minute later. A root is watched
    /// with subfolders; everything in it is filtered to project files when it arrives.
    /// </summary>
    private void Rewatch()
    {
        // The old watchers are disposed first so that one change does not raise events from two
        // watchers.
        foreach (var watcher in _watchers)
        {
            watcher.Dispose();
        }

        _watchers.Clear();
        if (!Settings.Enabled)
        {
            _watched.Clear();
            return;
        }

        var places = Places();
        _watched = new HashSet<string>(places, StringComparer.OrdinalIgnoreCase);
        foreach (var folder in places)
        {
            // There is no name filter, so every file under the place is reported and Saw picks out
            // the project files.
            var watcher = new FileSystemWatcher(folder)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                InternalBufferSize = 65536
            };
            watcher.Changed += (_, e) => Saw(e.FullPath);
            watcher.Created += (_, e) => Saw(e.FullPath);
            // Renamed passes the new name, so a save that writes a temporary file and renames it
            // onto the model is still seen.
            watcher.Renamed += (_, e) => Saw(e.FullPath);
            // Error is raised on a watcher thread, so the wait and the rebuild are posted to the
            // dispatcher; the delay is awaited, so the UI thread is not held for 30 seconds.
            watcher.Error += (_, _) => _timer.Dispatcher.BeginInvoke(async () =>
            {
                await Task.Delay(TimeSpan.FromSeconds(30));
                // the share often comes back; Dispose stops the timer, and then no watcher is made
                if (_timer.IsEnabled) Rewatch();
            });
            watcher.EnableRaisingEvents = true;
            _watchers.Add(watcher);
        }
    }

    /// <summary>
    /// Runs on watcher threads for every file event, so it locks each shared collection it touches.
    /// </summary>
    private void Saw(string path)
    {
        if (!SnapshotRules.IsProjectFile(path))
        {
            return;
        }

        // System noise is skipped unless it lies inside a chosen folder that is not a whole drive.
        if (!Settings.Folders.Any(f => path.StartsWith(f.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)
                                        && Path.GetPathRoot(f)?.TrimEnd('\\') != f.TrimEnd('\\'))
            && SnapshotPlaces.IsSkippedWhenEverywhere(path))
        {
            // Reached only for a skipped path that lies in no chosen folder below a drive root.
            // With D:\Work\ chosen, the prefix D:\Work\ covers D:\Work\a.3dm but not
            // D:\Work2\a.3dm; a chosen D:\ trims to D:, which equals its root, so it exempts
            // nothing.
            return;
        }

        // The ownership check runs at event time, and WorkAsync consumes the mark later.
        if (NeedsOwnerCheck(path) && WorkedOnHere(path))
        {
            lock (_mine)
            {
                _mine.Add(path);
            }
        }

        // each change is due five seconds after the last one
        lock (_pending)
        {
            // The attempt count restarts at zero on each change; writes at 10:00:00, :01 and :02
            // leave one entry, due at 10:00:07.
            _pending[path] = (DateTime.Now.AddSeconds(5), 0);
        }
    }

    /// <summary>Called on the foreground app's tick; does nothing unless crash guarding is on.</summary>
    public void Watch(IReadOnlyList<RunningProcess> running, bool heatThrottling)
    {
        if (_demo || !Settings.CrashGuard)
        {
            return; // the process list is not read
        }

        var (apps, system) = _sampler.Sample(running, heatThrottling);
        if (apps.Count == 0)
        {
            return;
        }

        foreach (var fired in _guard.Feed(DateTime.Now, apps, system))
        {
            // Built again for each event, since each event makes its own list of files to copy and
            // names to report.
            var protect = Settings.AutoSaveFiles.Where(File.Exists).ToList();
            var what = protect.Select(Path.GetFileName).ToList();
            if (fired.App.Equals("Rhino", StringComparison.OrdinalIgnoreCase) && RhinoRunning().Count > 0)
            {
                try
                {
                    // The request carries the event's reason and an empty model list; a failed
                    // write loses only the request, and the file copies below still go ahead.
                    RhinoLink.WriteRequest(RhinoFolder, fired.Why, [], DateTime.Now); // Rhino is asked to copy its open model
                    what.Add("the open Rhino model");
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                }
            }

            var autosave = CrashSampler.NewestAutosave(fired.App);
            if (autosave is not null)
            {
                protect.Add(autosave);
                what.Add(fired.App + "'s AutoSave");
            }

            // With nothing to copy and no request sent, the event leaves no message either.
            if (what.Count == 0)
            {
                continue;
            }

            lock (_pending)
            {
                foreach (var path in protect)
                {
                    _pending[path] = (DateTime.Now, 0); // a COPY, never a save — the user keeps working
                    _keepNow.Add(path);
                }
            }

            // For example, an event at 14:32 that copies model.3dm reads "14:32 · <reason>: copied
            // model.3dm."; several names are joined with "and".
            LastGuard = $"{fired.At:HH:mm} · {fired.Why}: copied {string.Join(" and ", what)}.";
            _timer.Dispatcher.BeginInvoke(() => Changed?.Invoke());
        }
    }

    /// <summary>
    /// Runs at the start of each tick and queues interval copies of the configured auto-save files,
    /// marked to keep and due at once.
    /// </summary>
    private void QueueAutoSaves()
    {
        var now = DateTime.Now;
        var saved = new List<string>();
        foreach (var path in Settings.AutoSaveFiles)
        {
            if (!_autoSaved.TryGetValue(path, out var previous) || AutoSaveIntervals.IsDue(previous, now, Settings.IntervalMinutes))
            {
                if (!_autoSaved.ContainsKey(path))
                {
                    _autoSaved[path] = now; // the first pass establishes the clock
                    continue;
                }

                // The clock restarts even when the file is missing, so a missing file is looked at
                // again only after a full interval.
                _autoSaved[path] = now;
                if (File.Exists(path))
                {
                    saved.Add(path);
                    lock (_pending)
                    {
                        _pending[path] = (now, 0);
                        _keepNow.Add(path);
                    }
                }
            }
        }

        // saved Rhino models that are open in Rhino are also copied by Rhino itself
        if (saved.Count == 0 || !saved.Any(f => f.EndsWith(".3dm", StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        // Only models open in a running instance are requested, matched by full path without case.
        var running = RhinoRunning().SelectMany(r => r.Docs).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var due = saved.Where(running.Contains).ToList();
        if (due.Count == 0)
        {
            return;
        }

        try
        {
            // The reason reads "Every hour" for 60 and, for example, "Every 15 minutes" for 15. A
            // failed write loses only the request, because the file copies are already queued.
            RhinoLink.WriteRequest(RhinoFolder, "Every " + (Settings.IntervalMinutes == 60 ? "hour" : $"{Settings.IntervalMinutes} minutes"), due, now);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Copies Rhino has answered are taken into the store. Returns whether anything was adopted,
    /// so the prune pass below runs even when no file change is due this tick.
    /// </summary>
    private bool AdoptRhinoCopies(SnapshotStore store)
    {
        var adopted = false;
        foreach (var answer in RhinoLink.Waiting(RhinoFolder))
        {
            try
            {
                // The .txt beside the answer is deleted only after Adopt returns, so a failing
                // answer stays in place without stopping the others.
                store.Adopt(RhinoLink.SourceFor(answer, store.Root), answer.File, answer.At);
                File.Delete(Path.ChangeExtension(answer.File, ".txt"));
                adopted = true;
                // An empty reason leaves out the parenthesis, so the message ends after the time.
                LastActivity = $"Kept {answer.Name} from Rhino at {answer.At:HH:mm}" + (answer.Reason.Length > 0 ? $" ({answer.Reason})." : ".");
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }
        }

        return adopted;
    }

    private async Task WorkAsync()
    {
        if (_working)
        {
            return;
        }

        // These two only schedule work, and on a skipped tick they do not run, because the check
        // above returns first.
        CheckPlaces();
        QueueAutoSaves();
        _working = true;
        try
        {
            List<string> due;
            lock (_pending)
            {
                // The due list is a snapshot taken under the lock; anything queued afterwards
                // waits for the next tick.
                due = _pending.Where(p => p.Value.Due <= DateTime.Now).Select(p => p.Key).ToList();
            }

            // Every read of Store builds a new object from the current root, so one tick copies,
            // adopts and prunes against one root even if the settings change during its awaits.
            var store = Store; // once per tick
            // Demo mode adopts nothing; adoption does file work, so it runs in the background.
            var took = !_demo && await Task.Run(() => AdoptRhinoCopies(store));

            foreach (var path in due)
            {
                bool keep;
                DateTime queuedFor;
                lock (_pending)
                {
                    keep = _keepNow.Contains(path);
                    queuedFor = _pending.GetValueOrDefault(path).Due;
                }

                // Kept copies skip the ownership test. Any other network path under OnlyMine must
                // carry the mark from Saw or pass the slower title and recent-item test, tried in
                // that order so the slow test runs only when needed.
                if (!keep && NeedsOwnerCheck(path) && !IsKnownMine(path) && !await Task.Run(() => WorkedOnHere(path)))
                {
                    lock (_pending)
                    {
                        _pending.Remove(path); // somebody else's file
                    }

                    continue;
                }

                SnapshotOutcome outcome;
                try
                {
                    // An IO or access error counts as a failed copy, so it takes the retry path
                    // below.
                    outcome = await store.TakeAsync(path, DateTime.Now, keep: keep);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    outcome = SnapshotOutcome.Busy;
                }

                lock (_pending)
                {
                    // The entry may have been refreshed by a new change while the copy ran, so its
                    // current attempt count is used; a missing entry counts as zero.
                    var attempts = _pending.TryGetValue(path, out var p) ? p.Attempts : 0;
                    // A save seen during the copy gave the entry a new due time: it stays queued.
                    var refreshed = p.Due != queuedFor;
                    // A failed copy is retried every 15 seconds for up to 40 retries, about ten
                    // minutes. The 41st failure drops the path, and so does any other outcome unless
                    // the entry was refreshed.
                    if (outcome == SnapshotOutcome.Busy && attempts < 40)
                    {
                        _pending[path] = (DateTime.Now.AddSeconds(15), attempts + 1); // still saving
                    }
                    else
                    {
                        if (!refreshed) _pending.Remove(path);
                        _keepNow.Remove(path);
                    }
                }

                // Only these outcomes mark the tick as having copied, and that mark triggers the
                // prune and the Changed event below.
                if (outcome is SnapshotOutcome.Taken or SnapshotOutcome.Replaced)
                {
                    took = true;
                    LastActivity = $"Kept {Path.GetFileName(path)} at {DateTime.Now:HH:mm}.";
                }
            }

            // Pruning runs hourly and after any tick that copied or adopted, so a new copy is
            // checked against the budget at once.
            if ((DateTime.Now - _lastPrune > TimeSpan.FromHours(1)) || took)
            {
                _lastPrune = DateTime.Now;
                // The budget in gigabytes becomes bytes: 5 gives 5 × 1024³ = 5,368,709,120.
                await Task.Run(() => store.Prune(DateTime.Now, Settings.BudgetGb * 1024L * 1024L * 1024L));
            }

            if (took)
            {
                Changed?.Invoke();
            }
        }
        finally
        {
            // Clearing the flag in finally keeps a thrown copy or prune from blocking every later
            // tick.
            _working = false;
        }
    }

    /// <summary>Suggested folders, most used first, from the places these programs remember their recent files. The panel only offers.</summary>
    public static IReadOnlyList<string> SuggestFolders()
    {
        // Drops paths of three characters or fewer, and directory names that throw become null and
        // are removed. Folders are grouped without case and with the trailing backslash trimmed:
        // three recent files in D:\Site and one in D:\Old put D:\Site first, and at most six are
        // returned.
        return RecentProjectFiles().Where(f => f.Length > 3 && SnapshotRules.IsProjectFile(f))
            .Select(f => { try { return Path.GetDirectoryName(f); } catch (ArgumentException) { return null; } })
            .OfType<string>().Where(Directory.Exists)
            .GroupBy(d => d.TrimEnd('\\'), StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count()).Select(g => g.Key).Take(6).ToList();
    }

    /// <summary>
    /// Gathers paths from four sources in turn, each in its own Try, so a source that throws a
    /// security, access or IO error adds nothing while the others still run. Duplicates, missing
    /// files and other file types are left to callers.
    /// </summary>
    public static List<string> RecentProjectFiles()
    {
        var files = new List<string>();
        void Try(Action read)
        {
            try
            {
                read();
            }
            catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException)
            {
            }
        }

        // WindowsRecent yields lazily, so its errors surface inside AddRange and are caught by
        // this Try.
        Try(() => files.AddRange(WindowsRecent()));

        Try(() =>
        {
            // The program's registry settings are walked for values that name its model or
            // definition files.
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\McNeel\Rhinoceros");
            if (key is not null)
            {
                CollectPaths(key, files, 0);
            }
        });

        // Rhino's settings files name the models it has opened
        Try(() =>
        {
            var profiles = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "McNeel", "Rhinoceros");
            if (!Directory.Exists(profiles))
            {
                return;
            }

            // Settings files of 8,000,000 bytes or more are skipped, so one huge file is never
            // read whole.
            foreach (var settingsFile in Directory.GetFiles(profiles, "*.xml", SearchOption.AllDirectories).Where(f => new FileInfo(f).Length < 8_000_000))
            {
                // ProjectPath matches lazily up to the first .3dm, .gh or .ghx that is not
                // followed by a letter or digit, and it cannot cross quotes, angle brackets or
                // line breaks. In C:\p\a.ghx the .gh is followed by x, so the match extends to
                // .ghx.
                foreach (System.Text.RegularExpressions.Match match in ProjectPath.Matches(File.ReadAllText(settingsFile)))
                {
                    // Matches are HTML-decoded because they come from XML text: C:\A &amp; B.3dm
                    // becomes C:\A & B.3dm.
                    files.Add(System.Net.WebUtility.HtmlDecode(match.Value));
                }
            }
        });

        Try(() =>
        {
            // Blender's recent-files.txt, one path per line
            var blender = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Blender Foundation", "Blender");
            if (Directory.Exists(blender))
            {
                foreach (var file in Directory.GetFiles(blender, "recent-files.txt", SearchOption.AllDirectories))
                {
                    // Every line is added unchanged; callers filter out anything that is not a
                    // project file.
                    files.AddRange(File.ReadAllLines(file));
                }
            }
        });

        return files;
    }

    /// <summary>
    /// What has been opened here, from the Recent folder Windows writes for everything —
    /// the newest 60 shortcuts to project files.
    /// </summary>
    private static IEnumerable<string> WindowsRecent()
    {
        var recent = Environment.GetFolderPath(Environment.SpecialFolder.Recent);
        if (!Directory.Exists(recent))
        {
            yield break;
        }

        // Shortcuts are chosen by their name without .lnk, such as plan.3dm for plan.3dm.lnk,
        // newest first by write time and 60 at most, before any target is resolved.
        var shortcuts = new DirectoryInfo(recent).GetFiles("*.lnk")
            .Where(f => SnapshotRules.IsProjectFile(Path.GetFileNameWithoutExtension(f.Name)))
            .OrderByDescending(f => f.LastWriteTimeUtc).Take(60);
        foreach (var link in shortcuts)
        {
            // A shortcut whose target cannot be read gives null and is skipped.
            var target = Shortcut.Target(link.FullName);
            if (target is not null)
            {
                yield return target;
            }
        }
    }

    /// <summary>
    /// Collects string values ending in .3dm or .gh, with surrounding quotes trimmed, from the key
    /// and its subkeys. The root is depth 0 and recursion stops after depth 5, so six levels are
    /// read; each child key is disposed after its walk.
    /// </summary>
    private static void CollectPaths(Microsoft.Win32.RegistryKey key, List<string> into, int depth)
    {
        foreach (var name in key.GetValueNames())
        {
            if (key.GetValue(name) is string value && (value.EndsWith(".3dm", StringComparison.OrdinalIgnoreCase) || value.EndsWith(".gh", StringComparison.OrdinalIgnoreCase)))
            {
                into.Add(value.Trim('"'));
            }
        }

        if (depth >= 5)
        {
            return; // the hive is small, but a bounded walk is a bounded cost
        }

        foreach (var sub in key.GetSubKeyNames())
        {
            using var child = key.OpenSubKey(sub);
            if (child is not null)
            {
                CollectPaths(child, into, depth + 1);
            }
        }
    }

    public void Dispose()
    {
        // The timer stops first so no further tick starts, then every watcher is disposed.
        _timer.Stop();
        foreach (var watcher in _watchers)
        {
            watcher.Dispose();
        }
    }

    // A drive-letter path ending in a Rhino or Grasshopper file name.
    private static readonly System.Text.RegularExpressions.Regex ProjectPath =
        new(@"[A-Za-z]:\\[^""<>|\r\n*?]+?\.(3dm|gh|ghx)(?![A-Za-z0-9])",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
}
