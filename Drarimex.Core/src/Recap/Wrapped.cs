/*
 * Turns one year of stats, restore points, copy timestamps and proof readings into a single review
 * card. Build keeps only entries from the stats' year and picks the top game, app and frame-rate
 * entries by sorting. It pairs the first and latest time-ordered readings for startup and render,
 * then sets Persona last on a copy, because Personas.For reads the finished totals. Computed
 * properties give the percentage speed-ups, for example 40 s to 30 s is 25% faster, and whether
 * the year is empty. SeasonYear picks which year's card a given date offers.
 */
using Drarimex.Core.Proof;
using Drarimex.Core.Restore;

namespace Drarimex.Core.Recap;

/// <summary>
/// Wrapped — the year in review: the recap assembled into one
/// shareable card. It re-presents what the calendar holds for a year; it hoards
/// nothing of its own, so the year's calendar reading is the sole authority.
/// </summary>
public sealed record Wrapped
{
    public int Year { get; init; }
    public TimeSpan PlayTime { get; init; }
    public int Sessions { get; init; }

    /// <summary>The most-played game, by time. Null when there is nothing to name.</summary>
    public string? TopGame { get; init; }
    public TimeSpan TopGameTime { get; init; }

    /// <summary>Total creator-tool time.</summary>
    public TimeSpan CreativeTime { get; init; }
    public string? TopApp { get; init; }

    /// <summary>
    /// The best FPS span recorded in a game this year: (game, first, last).
    /// Only spans that gained at least one frame are considered.
    /// </summary>
    public (string Game, double First, double Last)? FpsGain { get; init; }

    /// <summary>The single best FPS point recorded this year (game, fps). Null renders as no FPS.</summary>
    public (string Game, double Fps)? BestFps { get; init; }
    /// <summary>
    /// Copied straight from the stats; the Ice Cold persona needs it to be zero.
    /// </summary>
    public int HotSessions { get; init; }

    /// <summary>First startup across the year → latest (seconds).</summary>
    public (double First, double Latest)? Startup { get; init; }

    /// <summary>First render time across the year (app render, else processor render) → latest (seconds).</summary>
    public (double First, double Latest)? Render { get; init; }

    /// <summary>
    /// Sum of freed bytes over the year's restore points, with a missing value counted as zero.
    /// </summary>
    public long BytesFreed { get; init; }
    /// <summary>
    /// Counts only restore points that can still be undone and have not been undone.
    /// </summary>
    public int Changes { get; init; }
    public int Copies { get; init; }
    /// <summary>
    /// Stays FreshStart until Build replaces it through Personas.For.
    /// </summary>
    public WrappedPersona Persona { get; init; } = Personas.FreshStart;

    /// <summary>
    /// How much faster this year's startup was than the first one, as a
    /// percentage. Null unless it really is faster.
    /// </summary>
    public double? StartupFasterPercent
        => Startup is { First: > 0, Latest: var latest } s && latest < s.First
            ? (s.First - latest) / s.First * 100.0
            : null;

    /// <summary>As <see cref="StartupFasterPercent"/>, for the render measurement.</summary>
    public double? RenderFasterPercent
        => Render is { First: > 0, Latest: var latest } r && latest < r.First
            ? (r.First - latest) / r.First * 100.0
            : null;

    /// <summary>A quiet year earns a quiet card rather than a row of zeroes.</summary>
    public bool IsEmpty
        => Sessions == 0 && CreativeTime < TimeSpan.FromMinutes(1) && BytesFreed == 0
           && Changes == 0 && Copies == 0;

    /// <summary>
    /// The season Wrapped is offered in, if any: December is the current year,
    /// the first half of January is still the one just past. Any other day has
    /// no card to open.
    /// </summary>
    public static int? SeasonYear(DateTime today) => today.Month switch
    {
        12 => today.Year,
        1 when today.Day <= 15 => today.Year - 1,
        _ => null,
    };

    /// <summary>
    /// Assemble a year. Inputs are read-only collections (the recap's own
    /// logbooks), so this never mutates them and always returns a card that is
    /// the same for the same inputs.
    /// </summary>
    public static Wrapped Build(
        YearStats stats,
        IEnumerable<RestorePoint> points,
        IEnumerable<DateTime> copies,
        IEnumerable<ProofReading> proof)
    {
        var year = stats.Year;
        // Uses the local calendar year of each offset, so a timestamp just after midnight UTC on
        // New Year's can count toward either year depending on the machine's zone.
        bool InYear(DateTimeOffset t) => t.LocalDateTime.Year == year;

        // With no entries, FirstOrDefault yields a default pair, so TopGame is null and
        // TopGameTime is zero; on ties the sort keeps source order, so the earlier entry wins.
        var topGame = stats.GameMinutes.OrderByDescending(g => g.Value).FirstOrDefault();
        var topApp = stats.CreativeMinutes.OrderByDescending(a => a.Value).FirstOrDefault();
        // Only a gain of at least one frame qualifies: 60 to 61.5 counts, 60 to 60.8 does not. The
        // widest gain wins, and a null Key below means nothing qualified.
        var topFps = stats.Fps.Where(f => f.Value.Last - f.Value.First >= 1)
            .OrderByDescending(f => f.Value.Last - f.Value.First).FirstOrDefault();
        // The highest single reading, taken from all entries whether or not they gained.
        var bestFps = stats.Fps.OrderByDescending(f => f.Value.Best).FirstOrDefault();

        // Sorted oldest first, so in Series index 0 is the first reading and ^1 the latest.
        var readings = proof.Where(r => InYear(r.TakenAt)).OrderBy(r => r.TakenAt).ToList();
        (double, double)? Series(string id)
        {
            // Readings without this id are skipped. Startup readings of 42, 35 and 30 give (42,
            // 30), while a single reading gives null, because a span needs two points.
            var series = readings.Where(r => r[id] is not null).ToList();
            return series.Count < 2 ? null : (series[0][id]!.Value, series[^1][id]!.Value);
        }

        // The year's restore points feed both BytesFreed and Changes.
        var yearPoints = points.Where(p => InYear(p.CreatedAt)).ToList();

        // Render uses cpu-render only when app-render has fewer than two readings. Copies compares
        // DateTime.Year directly instead of going through InYear.
        var wrapped = new Wrapped
        {
            Year = year,
            Sessions = stats.Sessions,
            PlayTime = TimeSpan.FromMinutes(stats.GameMinutes.Values.Sum()),
            TopGame = topGame.Key,
            TopGameTime = TimeSpan.FromMinutes(topGame.Value),
            CreativeTime = TimeSpan.FromMinutes(stats.CreativeMinutes.Values.Sum()),
            TopApp = topApp.Key,
            FpsGain = topFps.Key is null ? null : (topFps.Key, topFps.Value.First, topFps.Value.Last),
            BestFps = bestFps.Key is null ? null : (bestFps.Key, bestFps.Value.Best),
            HotSessions = stats.HotSessions,
            Startup = Series(ProofMetric.Startup),
            Render = Series(ProofMetric.AppRender) ?? Series(ProofMetric.CpuRender),
            BytesFreed = yearPoints.Sum(p => p.BytesFreed ?? 0),
            Changes = yearPoints.Count(p => p.CanUndo && p.UndoneAt is null),
            Copies = copies.Count(t => t.Year == year),
        };

        // The with copy gives For a fully filled card; only Persona differs from it.
        return wrapped with { Persona = Personas.For(wrapped) };
    }
}

/// <summary>
/// Wrapped's personas — declared in advance, chosen by rule, so a card never
/// mislabels in hindsight.
/// </summary>
public static class Personas
{
    public static readonly WrappedPersona FrameChaser =
        new("Frame Chaser", "Every frame counted. Yours went up.");
    public static readonly WrappedPersona RenderMonk =
        new("Render Monk", "Long hours, steady hands, nothing lost.");
    public static readonly WrappedPersona IceCold =
        new("Ice Cold", "Played hard all year and never ran hot.");
    public static readonly WrappedPersona CleanFreak =
        new("Clean Freak", "A spotless PC, kept that way.");
    public static readonly WrappedPersona FreshStart =
        new("Fresh Start", "The first chapter on this PC.");

    /// <summary>First match wins. A year of heavy activity where creating
    /// outweighs playing is a Render Monk.</summary>
    public static WrappedPersona For(Wrapped w)
    {
        // Play and creative time are added together: 3 h play plus 2.5 h creative is 5.5 h, which
        // counts as active.
        var active = w.PlayTime + w.CreativeTime >= TimeSpan.FromHours(5);

        // Creative time must be strictly greater, so equal time falls through to the frame-rate
        // rule.
        if (active && w.CreativeTime > w.PlayTime)
            return RenderMonk;
        // Needs at least five frames gained, for example 60 to 66.
        if (active && w.FpsGain is { } gain && gain.Last - gain.First >= 5)
            return FrameChaser;
        // Ten or more sessions with no hot ones.
        if (active && w.Sessions >= 10 && w.HotSessions == 0)
            return IceCold;
        // Every other active year with a frame gain still gets Frame Chaser: its frames went up.
        if (active && w.FpsGain is not null)
            return FrameChaser;
        // Reached by inactive years and by active ones with no frame gain; 10L << 30 is 10 × 2^30
        // bytes, or 10,737,418,240.
        if (w.BytesFreed >= 10L << 30 || w.Changes >= 5)
            return CleanFreak;
        return FreshStart;
    }
}
