/*
 * Reads the creative apps the catalogue knows for the crash guard: the processor cores each used
 * since the last sample, its working set, and whether its main window hangs; and the machine's
 * memory. The previous CPU reading is kept per pid and leaves with the process. NewestAutosave finds
 * an app's latest recovery copy in the places the Recover page searches.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Drarimex.Core.Hardware;
using Drarimex.Core.Recovery;
using Drarimex.Core.Snapshots;
using Drarimex.Core.WorkModes;

namespace Drarimex.App.Platform;

/// <summary>The readings <see cref="CrashGuard"/> is fed, taken from the running processes.</summary>
internal sealed class CrashSampler
{
    /// <summary>Last CPU time per pid; only the watcher's thread samples, so no lock is needed.</summary>
    private readonly Dictionary<int, (TimeSpan Cpu, DateTime At)> _last = new();

    public (IReadOnlyList<AppSample> Apps, SystemSample System) Sample(IReadOnlyList<RunningProcess> running, bool heatThrottling)
    {
        var now = DateTime.UtcNow;
        var apps = new List<AppSample>();
        foreach (var r in running)
        {
            if (AppCatalog.ByExe(r.ExeName) is not { Category: not AppCategory.Gaming } known) continue;
            try
            {
                using var process = Process.GetProcessById(r.Pid);
                var cpu = process.TotalProcessorTime;
                // The first sample of a process has nothing to compare with, so it counts as idle.
                var cores = _last.TryGetValue(r.Pid, out var last) && now > last.At
                    ? (cpu - last.Cpu).TotalSeconds / (now - last.At).TotalSeconds
                    : 0;
                _last[r.Pid] = (cpu, now);
                // IsHungAppWindow asks without waiting, unlike Process.Responding, which can hold
                // the watcher for seconds.
                var window = process.MainWindowHandle;
                apps.Add(new AppSample(known.Name, cores, process.WorkingSet64, window != IntPtr.Zero && IsHungAppWindow(window)));
            }
            catch (Exception e) when (e is ArgumentException or InvalidOperationException or Win32Exception)
            {
                // it closed between the listing and this reading
            }
        }

        foreach (var gone in _last.Keys.Where(pid => running.All(r => r.Pid != pid)).ToList())
            _last.Remove(gone);

        var memory = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
        var system = GlobalMemoryStatusEx(ref memory)
            ? new SystemSample((long)memory.TotalPhys, (long)memory.AvailPhys, heatThrottling)
            : new SystemSample(0, 0, heatThrottling);
        return (apps, system);
    }

    /// <summary>The newest recovery copy of a catalogue app ("Rhino"), or null when it has none.</summary>
    public static string? NewestAutosave(string app)
    {
        // Find lists newest first.
        return Autosaves.Find(RecoveryPlaces.OfThisUser(), DateTime.Now).FirstOrDefault(a => a.App.Equals(app, StringComparison.OrdinalIgnoreCase))?.Path;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatus
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhys;
        public ulong AvailPhys;
        public ulong TotalPageFile;
        public ulong AvailPageFile;
        public ulong TotalVirtual;
        public ulong AvailVirtual;
        public ulong AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll")]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);

    [DllImport("user32.dll")]
    private static extern bool IsHungAppWindow(IntPtr hwnd);
}
