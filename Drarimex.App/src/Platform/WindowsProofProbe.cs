/*
 * Measures boot duration, a render time and a benchmark result on this Windows machine.
 * StartupAsync tries the boot log first and falls back to the Windows shell's start time.
 * AppRenderSecondsAsync uses the same Blender lookup as CanRenderIn, runs the Scene script
 * headless, and reads the timing marker that the script prints. RunAsync moves the supplied
 * benchmark onto the thread pool. No state is kept between calls.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Xml.Linq;
using Drarimex.Core.Hardware;
using Drarimex.Core.Proof;

namespace Drarimex.App.Platform;

/// <summary>
/// The three readings, taken on this machine. Startup comes from the boot
/// performance log, with the shell's process start as a fallback. The render
/// time comes from a headless Blender run of a fixed scene. The benchmark is
/// run on the thread pool.
/// </summary>
internal sealed class WindowsProofProbe : IProofProbe
{
    // One frame through the real production path.
    private const string Scene = """
        import bpy, time
        s = bpy.context.scene
        s.render.engine = 'CYCLES'
        s.cycles.device = 'CPU'
        s.cycles.samples = 64
        try:
            s.cycles.use_denoising = False
        except Exception:
            pass
        s.render.resolution_x, s.render.resolution_y, s.render.resolution_percentage = 960, 540, 100
        bpy.ops.mesh.primitive_monkey_add(location=(0, 0, 1.2))
        bpy.ops.object.shade_smooth()
        m = bpy.context.object.modifiers.new('smooth', 'SUBSURF')
        m.levels = m.render_levels = 2
        bpy.ops.mesh.primitive_plane_add(size=20)
        t = time.perf_counter()
        bpy.ops.render.render(write_still=False)
        print('DRARIMEX_RENDER_SECONDS=%.3f' % (time.perf_counter() - t), flush=True)
        """;

    /// <summary>
    /// FromProcessTimes runs only when FromBootLog returns null. Both calls block on the event log
    /// or on process enumeration, so they run on the thread pool.
    /// </summary>
    public Task<StartupTiming?> StartupAsync(CancellationToken ct) =>
        Task.Run(() => FromBootLog() ?? FromProcessTimes(), ct);

    /// <summary>
    /// Reads the latest boot performance record (event 100) and takes its boot
    /// duration in milliseconds. The boot moment is the recorded start time, or
    /// the event's own timestamp when that is missing.
    /// </summary>
    private static StartupTiming? FromBootLog()
    {
        try
        {
            // ReverseDirection makes the first event read the newest boot record rather than the
            // oldest.
            var query = new EventLogQuery("Microsoft-Windows-Diagnostics-Performance/Operational",
                PathType.LogName, "*[System[EventID=100]]") { ReverseDirection = true };
            using var reader = new EventLogReader(query);
            using var record = reader.ReadEvent();
            if (record is null) return null;

            // Each Data element of the event XML is keyed by its Name attribute, so fields can be
            // looked up by name.
            var data = XDocument.Parse(record.ToXml()).Descendants()
                .Where(e => e.Name.LocalName == "Data")
                .ToDictionary(e => (string)e.Attribute("Name")! ?? "", e => e.Value);
            // BootTime is in milliseconds. For example, "38400" means 38.4 seconds.
            if (!data.TryGetValue("BootTime", out var bootTime)
                || !double.TryParse(bootTime, CultureInfo.InvariantCulture, out var boot)) return null;

            // The recorded start is converted to local time so it matches the event's own local
            // timestamp used as the fallback.
            var moment = data.TryGetValue("BootStartTime", out var raw)
                && DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture, out var recorded)
                ? recorded.ToLocalTime() : record.TimeCreated ?? DateTime.Now;
            // Only durations between 1 second and 1 hour are accepted. For example, 38400 ms
            // becomes 38.4 s, while 800 ms gives null, which triggers the fallback.
            return boot is > 1000 and < 3_600_000 ? new(moment, boot / 1000) : null;
        }
        catch (Exception ex) when (ex is EventLogException or UnauthorizedAccessException or System.Xml.XmlException) { return null; }
    }

    /// <summary>
    /// Fallback when the log has no usable record: the time from boot, derived
    /// from the uptime, to the earliest start of the Windows shell.
    /// </summary>
    private static StartupTiming? FromProcessTimes()
    {
        // The boot moment is now minus the uptime in milliseconds.
        var boot = DateTimeOffset.Now - TimeSpan.FromMilliseconds(Environment.TickCount64);
        DateTime? windowShell = null;
        foreach (var process in Process.GetProcessesByName("explorer"))
        {
            // Each Process is disposed. StartTime can throw for an exited or inaccessible process,
            // and that process is then skipped.
            using (process)
            try { if (windowShell is not { } s || process.StartTime < s) windowShell = process.StartTime; }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException) { }
        }
        if (windowShell is null) return null;
        // For example, a boot at 09:00:00 and the earliest explorer start at 09:00:42 give 42
        // seconds. Only values between 3 and 600 seconds are kept.
        var seconds = (windowShell.Value - boot.LocalDateTime).TotalSeconds;
        return seconds is > 3 and < 600 ? new(boot, seconds) : null;
    }

    public bool CanRenderIn(InstalledApp app) => app.Name == "Blender" && FindBlender(app) is not null;

    private static string? FindBlender(InstalledApp app)
    {
        // An existing ExePath wins. Otherwise the subfolders of Blender Foundation are tried in
        // descending name order, so "Blender 4.2" is checked before "Blender 3.6".
        if (app.ExePath is { } path && File.Exists(path)) return path;
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "Blender Foundation");
        return Directory.Exists(root)
            ? Directory.GetDirectories(root).OrderByDescending(d => d, StringComparer.OrdinalIgnoreCase)
                .Select(d => Path.Combine(d, "blender.exe")).FirstOrDefault(File.Exists)
            : null;
    }

    public async Task<double?> AppRenderSecondsAsync(InstalledApp app, CancellationToken ct)
    {
        var blender = FindBlender(app);
        if (blender is null) return null;
        var info = new ProcessStartInfo(blender)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        // These are Blender's flags for running in the background with factory settings and no
        // audio, then executing Scene. ArgumentList passes the multi-line script as a single
        // argument.
        foreach (var argument in new[] { "-b", "--factory-startup", "-noaudio", "--python-expr", Scene })
            info.ArgumentList.Add(argument);
        using var blenderProcess = Process.Start(info);
        if (blenderProcess is null) return null;
        ProcessWatcher.Ignore(blenderProcess.Id);
        // Standard error is drained and discarded so the child cannot stall on a full pipe.
        _ = blenderProcess.StandardError.ReadToEndAsync(ct);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The five-minute cap is linked to the caller's token, so either one stops the read loop.
        timeout.CancelAfter(TimeSpan.FromMinutes(5));
        double? seconds = null;
        try
        {
            string? line;
            while ((line = await blenderProcess.StandardOutput.ReadLineAsync(timeout.Token)) is not null)
            {
                // The last parseable marker line wins. A malformed line leaves the earlier value
                // in place.
                if (line.StartsWith("DRARIMEX_RENDER_SECONDS="))
                    if (double.TryParse(line["DRARIMEX_RENDER_SECONDS=".Length..],
                            CultureInfo.InvariantCulture, out var s)) seconds = s;
            }
            // Reading stops when output closes, then the code waits for the process itself to
            // exit.
            await blenderProcess.WaitForExitAsync(timeout.Token);
        }
        catch (OperationCanceledException)
        {
            // The whole process tree is killed. InvalidOperationException means it has already
            // exited.
            try { blenderProcess.Kill(entireProcessTree: true); }
            catch (InvalidOperationException) { }
            // A caller cancel is rethrown, while the timeout alone yields null.
            if (ct.IsCancellationRequested) throw; // user cancel: no reading
            return null;
        }
        finally
        {
            // Stop ignoring the process only after a delay, so a late exit event is still ignored.
            var pid = blenderProcess.Id;
            _ = Task.Delay(TimeSpan.FromSeconds(10)).ContinueWith(
                _ => ProcessWatcher.Forget(pid), TaskScheduler.Default);
        }
        return seconds;
    }

    /// <summary>
    /// The token only prevents a start that is already cancelled; a running benchmark is not
    /// interrupted.
    /// </summary>
    public Task<double> RunAsync(Func<double> benchmark, CancellationToken ct) => Task.Run(benchmark, ct);
}
