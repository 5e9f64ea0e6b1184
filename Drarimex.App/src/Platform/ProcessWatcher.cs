/*
 * Polls the running processes on a thread-pool timer. Every poll hands the list to OnBackground on
 * that thread; when the set of processes differs from the last poll, Changed is raised on the UI
 * dispatcher that called Start. Processes Drarimex runs itself, its own and the ones marked with
 * Ignore, are left out. Demo mode reports one fixed list that the other demo classes agree on.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Threading;
using Drarimex.Core.WorkModes;

namespace Drarimex.App.Platform;

/// <summary>
/// What runs on this PC, looked at every two seconds. Work modes, game sessions, steady Wi-Fi and
/// the crash guard listen on <see cref="OnBackground"/>; the pages rebuild from <see cref="Changed"/>.
/// </summary>
public sealed class ProcessWatcher
{
    static readonly TimeSpan Every = TimeSpan.FromSeconds(2);

    /// <summary>
    /// The demo PC: two Rhino models open, a game, and a sync app. Rhino 7101 is the one the demo
    /// Rhino link names, and 7201 is the game App keeps out of the demo's game sessions.
    /// </summary>
    internal static readonly IReadOnlyList<RunningProcess> DemoProcesses =
    [
        new(7101, "Rhino.exe", @"C:\Program Files\Rhino 8\System\Rhino.exe"),
        new(7102, "Rhino.exe", @"C:\Program Files\Rhino 8\System\Rhino.exe"),
        new(7201, "cs2.exe", @"C:\Program Files (x86)\Steam\steamapps\common\Counter-Strike Global Offensive\game\bin\win64\cs2.exe"),
        new(7301, "OneDrive.exe", @"C:\Program Files\Microsoft OneDrive\OneDrive.exe"),
    ];

    /// <summary>Process ids Drarimex started itself, such as a benchmark render, guarded by its own lock.</summary>
    static readonly HashSet<int> Ignored = [];

    readonly bool _demo;
    /// <summary>
    /// Held for a whole poll, so Stop waits for a poll in progress and none starts after it.
    /// </summary>
    readonly object _gate = new();
    /// <summary>Image paths by pid, read once per process; an entry leaves with its process.</summary>
    Dictionary<int, (string Exe, string? Path)> _paths = new();
    HashSet<(int, string)> _last = [];
    System.Threading.Timer? _timer;
    Dispatcher? _dispatcher;
    bool _stopped;

    public ProcessWatcher(bool demo) => _demo = demo;

    /// <summary>Called with every poll's list on the watcher's own thread.</summary>
    public Action<IReadOnlyList<RunningProcess>>? OnBackground { get; set; }

    /// <summary>Raised on the UI thread when a process has started or ended since the last poll.</summary>
    public event Action<IReadOnlyList<RunningProcess>>? Changed;

    /// <summary>Leave this process out: Drarimex started it and it is not the user's.</summary>
    public static void Ignore(int pid) { lock (Ignored) Ignored.Add(pid); }

    public static void Forget(int pid) { lock (Ignored) Ignored.Remove(pid); }

    /// <summary>Drarimex itself, or a process it started and marked with <see cref="Ignore"/>.</summary>
    public static bool IsOwn(int pid)
    {
        if (pid == Environment.ProcessId) return true;
        lock (Ignored) return Ignored.Contains(pid);
    }

    /// <summary>Must be called on the UI thread, whose dispatcher then carries <see cref="Changed"/>.</summary>
    public void Start()
    {
        if (_timer is not null) return;
        _dispatcher = Dispatcher.CurrentDispatcher;
        _timer = new System.Threading.Timer(_ => Poll(), null, TimeSpan.Zero, Every);
    }

    /// <summary>Stops polling; a poll already running finishes first.</summary>
    public void Stop()
    {
        lock (_gate)
        {
            _stopped = true;
            _timer?.Dispose();
        }
    }

    void Poll()
    {
        // A poll that comes due while the last one still runs is skipped, not queued.
        if (!Monitor.TryEnter(_gate)) return;
        try
        {
            if (_stopped) return;
            var running = _demo ? DemoProcesses : Running();
            try
            {
                OnBackground?.Invoke(running);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // a file a listener writes is busy this time; the next poll tries again
            }

            var now = running.Select(p => (p.Pid, p.ExeName)).ToHashSet();
            if (!now.SetEquals(_last))
            {
                _last = now;
                _dispatcher?.BeginInvoke(() => Changed?.Invoke(running));
            }
        }
        finally
        {
            Monitor.Exit(_gate);
        }
    }

    List<RunningProcess> Running()
    {
        var list = new List<RunningProcess>();
        // Only this poll's processes carry over, so the ones that ended leave with the old map.
        var paths = new Dictionary<int, (string Exe, string? Path)>();
        foreach (var p in System.Diagnostics.Process.GetProcesses())
        {
            using (p)
            {
                if (IsOwn(p.Id)) continue;
                string exe;
                // A process that exits during the listing has no name left to read.
                try { exe = p.ProcessName + ".exe"; }
                catch (InvalidOperationException) { continue; }
                // A pid reused by another program reads its path again.
                if (!_paths.TryGetValue(p.Id, out var known) || known.Exe != exe)
                    known = (exe, ImagePath(p.Id));
                paths[p.Id] = known;
                list.Add(new RunningProcess(p.Id, exe, known.Path));
            }
        }

        _paths = paths;
        return list;
    }

    /// <summary>
    /// The full image path, with the least access Windows offers for it; null for protected
    /// and system processes.
    /// </summary>
    static string? ImagePath(int pid)
    {
        using var handle = OpenProcess(QueryLimitedInformation, false, pid);
        return handle.IsInvalid ? null : ImagePath(handle);
    }

    /// <summary>The full image path of a process already open; null when Windows won't say.</summary>
    internal static string? ImagePath(Microsoft.Win32.SafeHandles.SafeProcessHandle handle)
    {
        var buffer = new StringBuilder(1024);
        var size = buffer.Capacity;
        return QueryFullProcessImageName(handle, 0, buffer, ref size) ? buffer.ToString(0, size) : null;
    }

    const uint QueryLimitedInformation = 0x1000;

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern Microsoft.Win32.SafeHandles.SafeProcessHandle OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool QueryFullProcessImageName(Microsoft.Win32.SafeHandles.SafeProcessHandle process, uint flags, StringBuilder name, ref int size);
}
