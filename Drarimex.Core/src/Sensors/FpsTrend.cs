/*
 * Turns stored frame-rate points and dated markers into an FpsTrend. It gives totals over all
 * points, a sentence comparing the latest sittings with the ones just before them, and an optional
 * sentence comparing sittings on either side of the newest usable marker. Every average is
 * weighted by sitting length, and Compare calls a change faster, slower or steady by its relative
 * size against Noticeable.
 */
namespace Drarimex.Core.Sensors;

/// <summary>
/// The frame rate over time, in words. A chart is the easy rendering; the trend is the same
/// facts as a sentence, which is what the report and the startup lines carry.
/// </summary>
public sealed record FpsTrend(int Sessions, double Average, double Best, double LowestDip,
                              string Summary, string? SinceChange)
{
    /// <summary>Under this it is noise across sittings, and it is not called faster or slower.</summary>
    public const double Noticeable = 0.07;

    // A change is named against both sides: the sittings before a marker and the ones after it.
    public static FpsTrend Of(IReadOnlyList<FpsPoint> points, IReadOnlyList<FpsMarker> markers)
    {
        var all = points.OrderBy(x => x.When).ToList();
        static double Avg(IEnumerable<FpsPoint> s)
        {
            var list = s.ToList();
            // A sitting is weighted by its length.
            // A blank length reads as a minute, never as nothing.
            var minutes = list.Sum(x => Math.Max(1, x.Minutes));
            // Example: 60 fps for 30 minutes and 90 fps for 10 minutes give (1800 + 900) / 40 =
            // 67.5.
            return minutes <= 0 ? 0 : list.Sum(x => x.AvgFps * Math.Max(1, x.Minutes)) / minutes;
        }

        if (all.Count == 0)
            return new FpsTrend(0, 0, 0, 0, "No sessions measured yet.", null);

        var average = Avg(all);
        var half  = all.Count / 2;
        // The recent window holds at most five points and never more than half of them, so the
        // window before is at least as large: with 7 points recent is the last 3 and before is the
        // 4 ahead of them; with 12, each side is 5.
        var recentCount = Math.Min(5, half);
        var recent = all.TakeLast(recentCount);
        // The window "before" must not overlap the recent one.
        var before = all.SkipLast(recentCount).TakeLast(5);

        string summary = all.Count < 4
            ? $"{Plural(all.Count, "session")} so far. A few more and the trend shows."
            : Compare(Avg(recent), Avg(before),
                "Your last sessions ran {0} faster than the ones before.",
                "Your last sessions ran {0} slower than the ones before. Heat check and Game reports show what held it back.",
                "Steady: your last sessions ran about the same as the ones before.");

        // The latest marker with sittings on both sides of it is the one named.
        string? since = null;
        foreach (var m in markers.OrderByDescending(m => m.When))
        {
            // A point at the marker's exact moment counts as after; after takes the first five
            // points from the marker on, and prior takes the last five before it.
            var after  = all.Where(x => x.When >= m.When).Take(5).ToList();
            var prior  = all.Where(x => x.When <  m.When).TakeLast(5).ToList();
            if (prior.Count == 0 || after.Count == 0) continue;
            since = Compare(Avg(after), Avg(prior),
                $"Since {m.Label} on {m.When.LocalDateTime:d MMMM}: {{0}} more frames a second.",
                $"Since {m.Label} on {m.When.LocalDateTime:d MMMM}: {{0}} fewer frames a second.",
                $"Since {m.Label} on {m.When.LocalDateTime:d MMMM}: about the same frame rate.");
            break;
        }

        return new FpsTrend(all.Count, Math.Round(average), all.Max(x => x.AvgFps),
            all.Min(x => x.LowFps), summary, since);
    }

    static string Compare(double now, double then, string up, string down, string same)
    {
        if (then <= 0) return same;
        var d = (now - then) / then;
        // The {0} left by the doubled braces receives the whole-number percentage: then 60 and now
        // 66 gives 10% faster, while now 63 is a 5% change and reads as steady.
        return Math.Abs(d) < Noticeable ? same : string.Format(d > 0 ? up : down, $"{Math.Abs(d) * 100:0}%");
    }

    static string Plural(int n, string word) => n == 1 ? $"One {word}" : $"{n} {word}s";
}
