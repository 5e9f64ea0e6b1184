/*
 * Turns rounds of per-program readings into alerts, keeping one state record per program name
 * between calls. Feed merges samples that share a name. For each program it then tracks how long
 * it has been hung, how long it has held near a full core, and its memory over the last minute.
 * Machine-wide low memory and heat become one alert per program seen in the round. Every alert
 * except a long busy spell goes through Fire, which drops a repeat of the same program and reason
 * within the cooldown.
 */
namespace Drarimex.Core.Snapshots;

/// <summary>Notices a program going bad and writes down when. Pure: the caller
/// passes a clock and the readings, this only remembers. All windows belong to
/// the program, not the user: 3 seconds of hanging, a minute of climbing memory,
/// ten minutes between two notes about the same program.</summary>
public sealed class CrashGuard {
    public static readonly TimeSpan HungFor = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Counted from when the same program and reason last fired, not from when the condition began.
    /// </summary>
    public static readonly TimeSpan Cooldown = TimeSpan.FromMinutes(10);
    public static readonly TimeSpan DefaultUsualBusy = TimeSpan.FromSeconds(90);
    public static readonly TimeSpan MinLongOperation = TimeSpan.FromSeconds(60);
    public const double BusyCores = 0.9;        // near one full core counts as busy
    /// <summary>
    /// 2L &lt;&lt; 30 is 2^31 bytes, so a working set that rises from 1 GiB to 3 GiB within the
    /// window fires.
    /// </summary>
    public const long ClimbBytes = 2L << 30;    // 2 GB more than a minute ago
    public const double LowMemoryShare = 0.07;

    /// <summary>How long the program is usually busy before it finishes on
    /// its own - the middle of what it has actually done. Ninety seconds when
    /// it has not done it enough yet.</summary>
    public TimeSpan UsualBusy(string app) =>
        _apps.TryGetValue(app, out var s) && s.Stretches.Count >= 3
            ? s.Stretches.OrderBy(t => t).ToList() is var sorted ? sorted[sorted.Count / 2] : DefaultUsualBusy
            : DefaultUsualBusy;

    private readonly Dictionary<string, AppState> _apps = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Never cleared, so a program that vanishes and comes back still waits out the cooldown for a
    /// reason it already fired.
    /// </summary>
    private readonly Dictionary<(string, GuardReason), DateTime> _fired = [];

    private sealed class AppState {
        public DateTime? HungSince;
        public DateTime? BusySince;
        public bool FiredThisStretch;
        /// <summary>
        /// Only spells of at least 20 seconds are kept, and only the newest 20 of them.
        /// </summary>
        public readonly List<TimeSpan> Stretches = [];  // this program in the long stretch: recent lengths
        public readonly Queue<(DateTime Time, long Bytes)> Memory = new();
    }

    /// <summary>Give it a fresh round of readings and it gives back what just crossed a line.</summary>
    public IReadOnlyList<GuardEvent> Feed(DateTime now, IReadOnlyList<AppSample> apps, SystemSample system) {
        var events = new List<GuardEvent>();

        // Several processes with one name act as one program: CPU and memory are summed, and it
        // counts as hung if any one of them is.
        var grouped = apps
            .GroupBy(a => a.App, StringComparer.OrdinalIgnoreCase)
            .Select(g => new AppSample(g.Key, g.Sum(x => x.CpuCores), g.Sum(x => x.WorkingSetBytes), g.Any(x => x.NotResponding)))
            .ToList();
        foreach (var app in grouped) {
            if (!_apps.TryGetValue(app.App, out var s)) _apps[app.App] = s = new AppState();

            if (app.NotResponding) {
                s.HungSince ??= now;
                if (s.HungSince is { } since && now - since >= HungFor) Fire(app.App, GuardReason.NotResponding);
            } else s.HungSince = null;

            if (app.CpuCores >= BusyCores) {
                s.BusySince ??= now;
                var usual = UsualBusy(app.App);
                // Twice the usual spell but never under a minute. With no history the usual spell
                // is 90 seconds, so the limit is 180. With kept spells of 30, 40 and 100 seconds,
                // the sorted middle is 40, so the limit is 80.
                var longBy = TimeSpan.FromTicks(Math.Max(usual.Ticks * 2, MinLongOperation.Ticks));
                // This alert skips Fire, so it has no cooldown; FiredThisStretch instead limits it
                // to once per busy spell.
                if (!s.FiredThisStretch && now - s.BusySince is { } busyFor && busyFor >= longBy) {
                    s.FiredThisStretch = true;
                    events.Add(new GuardEvent(app.App, GuardReason.LongOperation, now));
                }
            } else if (s.BusySince is { } began) {
                var took = now - began;
                if (took >= TimeSpan.FromSeconds(20)) { s.Stretches.Add(took); if (s.Stretches.Count > 20) s.Stretches.RemoveAt(0); }
                s.BusySince = null;
                s.FiredThisStretch = false;
            }

            var mem = s.Memory;
            // The newest reading is queued before old ones are dropped, so the queue is never
            // empty when Min runs.
            mem.Enqueue((now, app.WorkingSetBytes));
            while (mem.Count > 0 && now - mem.Peek().Time > TimeSpan.FromMinutes(1)) mem.Dequeue();
            if (app.WorkingSetBytes - mem.Min(m => m.Bytes) >= ClimbBytes) Fire(app.App, GuardReason.MemoryClimbing);
        }

        // The machine itself: one note per program that is there, so a program
        // that comes back later still owes you its own notes.
        var names = grouped.Select(a => a.App).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // With 16 GiB in total this fires below about 1.12 GiB free; a zero total skips the check.
        if (system.TotalRamBytes > 0 && system.AvailableRamBytes < system.TotalRamBytes * LowMemoryShare)
            foreach (var n in names) Fire(n, GuardReason.LowMemory);
        if (system.HeatThrottling)
            foreach (var n in names) Fire(n, GuardReason.Heat);

        // An app that went away and came back starts from a clean slate.
        foreach (var gone in _apps.Keys.Where(k => !names.Contains(k, StringComparer.OrdinalIgnoreCase)).ToList()) {
            // Stretches are kept, so the usual busy length carries over when the program returns.
            _apps[gone].HungSince = null; _apps[gone].BusySince = null;
            _apps[gone].FiredThisStretch = false; _apps[gone].Memory.Clear();
        }
        return events;

        void Fire(string app, GuardReason reason) {
            // Because of the now >= last test, a clock set back before the last alert lets the
            // alert fire again.
            if (_fired.TryGetValue((app, reason), out var last) && now - last < Cooldown && now >= last) return;
            _fired[(app, reason)] = now;
            events.Add(new GuardEvent(app, reason, now));
        }
    }
}
