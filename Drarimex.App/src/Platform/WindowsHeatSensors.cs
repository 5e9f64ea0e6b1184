/*
 * Samples processor and graphics heat data on Windows. The constructor opens every performance
 * counter once, primes it, and keeps only the counters that answer. It then looks for the vendor's
 * driver tool in two fixed places. Read takes one snapshot under a lock: processor totals, thermal
 * zones, per-core load, then one run of the driver tool. Every failed counter or tool call becomes
 * a null field, not an exception.
 */
using System.ComponentModel;
using System.Diagnostics;
using Drarimex.Core.Sensors;

namespace Drarimex.App.Platform;

/// <summary>
/// Live heat reads: Processor Information perf counters (utility/performance/base MHz,
/// passive state, per-core busy) and the NVIDIA driver tool when the card is NVIDIA.
/// Every counter is resolved once and probed; instances that do not answer are skipped
/// rather than guessed at.
/// </summary>
internal sealed class WindowsHeatSensors : IHeatSensors, IDisposable
{
    public TimeSpan Interval => TimeSpan.FromSeconds(2);

    /// <summary>
    /// Nullable because Counter returns null when a counter cannot be opened. Next then yields null
    /// for it, and the matching reading field stays empty.
    /// </summary>
    readonly PerformanceCounter? _use, _perf, _base;
    readonly List<PerformanceCounter> _passive = [];
    readonly List<PerformanceCounter> _cores = [];
    readonly string? _smi;
    bool? _eventReasons;
    readonly object _lock = new();

    public WindowsHeatSensors()
    {
        // "% Processor Utility" is the OS's current-clock-scaled utility, the truest idea of
        // load; fall back to "% Processor Time" on the older drivers that lack it.
        _use = Counter("Processor Information", "% Processor Utility", "_Total")
               ?? Counter("Processor Information", "% Processor Time", "_Total");
        _perf = Counter("Processor Information", "% Processor Performance", "_Total");
        _base = Counter("Processor Information", "Processor Frequency", "_Total");
        try
        {
            // One counter is made per thermal zone instance. If the category is missing, the list
            // stays empty and Read reports the passive state as unknown.
            foreach (var instance in new PerformanceCounterCategory("Thermal Zone Information")
                         .GetInstanceNames())
            {
                var c = Counter("Thermal Zone Information", "% Passive Limit", instance);
                if (c != null) _passive.Add(c);
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException
                                        or Win32Exception) { }
        try
        {
            foreach (var instance in new PerformanceCounterCategory("Processor Information")
                         .GetInstanceNames()
                         .Where(i => !i.Contains("_Total")))
            {
                var c = Counter("Processor Information", "% Processor Time", instance);
                if (c != null) _cores.Add(c);
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException
                                        or Win32Exception) { }
        var system = Environment.GetFolderPath(Environment.SpecialFolder.System);
        var files = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        // The first path that exists wins. If neither exists, _smi stays null, HasGpu is false and
        // no process is ever started.
        _smi = new[]
        {
            Path.Combine(system, "nvidia-smi.exe"),
            Path.Combine(files, "NVIDIA Corporation", "NVSMI", "nvidia-smi.exe"),
        }.FirstOrDefault(File.Exists);
    }

    public bool HasGpu => _smi != null;

    static PerformanceCounter? Counter(string category, string name, string instance)
    {
        PerformanceCounter? c = null;
        try
        {
            // The counter is opened read-only. A rate counter's first NextValue has no earlier
            // sample to compare with, so that value is read and thrown away here. This first read
            // also throws for a counter that cannot be read, which drops it up front.
            c = new PerformanceCounter(category, name, instance, true);
            c.NextValue();
            return c;
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException
                                        or Win32Exception or FormatException)
        {
            // A counter made but unreadable is let go here, as nothing else holds it.
            c?.Dispose();
            return null;
        }
    }

    static double? Next(PerformanceCounter? c)
    {
        // A null counter gives null through the conditional call, so Read treats absent and
        // failing counters the same way.
        try { return c?.NextValue(); }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception) { return null; }
    }

    public HeatReading Read()
    {
        lock (_lock)
        {
            var utility = Next(_use);
            var performance = Next(_perf);
            var baseMhz = Next(_base);
            // Passive cooling counts as active when any zone reports a limit strictly between
            // 0 and 100; with no thermal zones at all the state is "unknown", not "off".
            bool? passive = _passive.Count == 0
                ? null
                : _passive.Any(c => Next(c) is > 0 and < 100);
            // Cores whose read failed return null and OfType drops them, so the maximum covers
            // only the cores that answered.
            var cores = _cores.Select(Next).OfType<double>().ToList();
            double? hottest = cores.Count == 0 ? null
                : Math.Clamp(cores.Max(), 0, 100);
            // Utility is capped at 100 because the utility counter can go higher when cores run
            // above base clock. Performance percent is passed through unclamped. A base frequency
            // of zero reads as unknown.
            return new HeatReading(DateTime.Now,
                utility is null ? null : Math.Min(100, utility.Value),
                performance,
                baseMhz is > 0 ? baseMhz : null,
                passive,
                ReadGpu(),
                hottest);
        }
    }

    GpuReading? ReadGpu()
    {
        if (_smi == null) return null;
        // _eventReasons stays null until a query succeeds. If the richer query fails, the plain
        // one is tried. If both fail, the flag stays null and the probe runs again on the next
        // read.
        if (_eventReasons == null)
        {
            // Probe once whether the driver tool accepts the event-reason fields.
            var first = Smi(NvidiaSmi.Query(true));
            if (first != null) { _eventReasons = true; return first; }
            var second = Smi(NvidiaSmi.Query(false));
            if (second != null) _eventReasons = false;
            return second;
        }
        return Smi(NvidiaSmi.Query(_eventReasons.Value));
    }

    GpuReading? Smi(string query)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo(_smi!,
                $"--query-gpu={query} --format=csv,noheader,nounits")
            { UseShellExecute = false, CreateNoWindow = true,
              RedirectStandardOutput = true, RedirectStandardError = true });
            if (p == null) return null;
            // Standard output is read asynchronously before the wait. Otherwise a full pipe could
            // stall the tool until the 4000 ms wait runs out.
            var read = p.StandardOutput.ReadToEndAsync();
            if (!p.WaitForExit(4000))
            {
                try { p.Kill(); } catch (InvalidOperationException) { }   // exited between the check and the kill
                return null;
            }
            return NvidiaSmi.Parse(read.Result);
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException
                                        or IOException)
        {
            return null;
        }
    }

    public void Dispose()
    {
        _use?.Dispose();
        _perf?.Dispose();
        _base?.Dispose();
        foreach (var c in _passive) c.Dispose();
        foreach (var c in _cores) c.Dispose();
    }
}
