/*
 * Folds a week of game sessions, restore points, copy timestamps and focus entries into one
 * immutable record, and separately decides from the clock when that record should be shown. Build
 * applies one window test to every source, so all figures describe the same seven days ending at
 * the supplied moment. RecapSchedule works only on DateTime values and never calls Build; a caller
 * checks IsDue against when the digest was last shown, then builds with the current moment.
 */
using System.Linq;
using Drarimex.Core.Restore;
using Drarimex.Core.Sensors;
using Drarimex.Core.WorkModes;

namespace Drarimex.Core.Recap;

/// <summary>
/// The periodic digest. Pure: subscription state is folded in by the service
/// that owns those (the copies log, the restore points, the focus history),
/// which keeps this testable to exhaustion.
///
/// Sunday 18:00, against the last completed week. Sunday, because that is when
/// people review their week — and a digest is a ritual you add deliberately,
/// not a banner that bothers you mid-task.
/// </summary>
public sealed record WeeklyRecap
{
    /// <summary>
    /// Seven days. Mon-Sun would be tidier, but it is off by up to a day at
    /// whichever end you look — and a recap that is wrong about "this week" is
    /// worse than one that is simply a week.
    /// </summary>
    public static readonly TimeSpan Week = TimeSpan.FromDays(7);

    /// <summary>
    /// From is always exactly Week before To; From is outside the window, To is inside it.
    /// </summary>
    public DateTimeOffset From { get; init; }
    public DateTimeOffset To { get; init; }

    /// <summary>
    /// All play figures come from sessions whose end falls in the window, so a session that started
    /// before From still counts in full.
    /// </summary>
    public int Sessions { get; init; }
    public TimeSpan PlayTime { get; init; }
    public string? TopGame { get; init; }
    public TimeSpan TopGameTime { get; init; }

    /// <summary>The steadiest lock this week — the one that shows what the box does at its best.</summary>
    public string? BestFpsGame { get; init; }
    public double? BestFps { get; init; }

    public int HotSessions { get; init; }

    public long BytesFreed { get; init; }
    /// <summary>
    /// Counts only points still undoable and not yet undone, whereas BytesFreed sums every point
    /// created in the window, with a missing byte count adding zero.
    /// </summary>
    public int Changes { get; init; }
    public int Copies { get; init; }

    public TimeSpan FocusTime { get; init; }

    /// <summary>
    /// A week with nothing in it is no week at all, and a digest of zeroes is
    /// worse than no digest — it reads as a verdict.
    /// </summary>
    public bool IsEmpty => Sessions == 0 && BytesFreed == 0 && Changes == 0
                           && Copies == 0 && FocusTime < TimeSpan.FromMinutes(1);

    /// <summary>
    /// Everything is (From, To]: an event AT the lower edge belongs
    /// to the week it was counted in, once. Inclusive at both ends means
    /// edit one second off the boundary and it lands twice.
    /// </summary>
    public static WeeklyRecap Build(
        DateTimeOffset now,
        IEnumerable<GameSession> games,
        IEnumerable<RestorePoint> points,
        IEnumerable<DateTime> copies,
        IEnumerable<WorkModeHistoryEntry> focus)
    {
        // With now at Sunday 18:00, an event at the previous Sunday 18:00 is excluded and one at
        // exactly now is included.
        var from = now - Week;
        bool inWeek(DateTimeOffset t) => t > from && t <= now;

        var played = games.Where(g => inWeek(g.Ended)).ToList();

        // Grouping ignores case, so "Doom" and "doom" pool their time under the first session's
        // spelling. On equal totals the group seen first wins because the sort is stable. With no
        // sessions the default tuple leaves TopGame null and TopGameTime zero.
        var top = played.GroupBy(g => g.Game, StringComparer.OrdinalIgnoreCase)
                        .Select(g => (Game: g.First().Game,
                                      Time: g.Aggregate(TimeSpan.Zero, (t, s) => t + s.Length)))
                        .OrderByDescending(g => g.Time)
                        .FirstOrDefault();

        // Picks the single session with the highest average framerate, not an average per game;
        // stays null when no session has frame data.
        var steadiest = played.Where(g => g.Frames is not null)
                              .OrderByDescending(g => g.Frames!.AvgFps)
                              .FirstOrDefault();

        var changed = points.Where(p => inWeek(p.CreatedAt)).ToList();

        return new WeeklyRecap
        {
            From = from,
            To = now,

            Sessions = played.Count,
            PlayTime = played.Aggregate(TimeSpan.Zero, (t, s) => t + s.Length),
            TopGame = top.Game,
            TopGameTime = top.Time,
            BestFpsGame = steadiest?.Game,
            BestFps = steadiest?.Frames?.AvgFps,
            HotSessions = played.Count(g => g.Rating == GameRating.TooHot),

            BytesFreed = changed.Sum(p => p.BytesFreed ?? 0),
            Changes = changed.Count(p => p.CanUndo && p.UndoneAt is null),
            Copies = copies.Count(t => inWeek(new DateTimeOffset(t))),

            FocusTime = focus.Where(f => inWeek(f.Ended))
                             .Aggregate(TimeSpan.Zero, (t, f) => t + (f.Ended - f.Started)),
        };
    }
}

/// <summary>
/// When the weekly digest is due. Pure rather than a clock + a file so the
/// boundary cases — the HOUR of the crossing, the second it ships, Sunday
/// morning vs Sunday evening — are tests, not a code path nobody trusts.
/// </summary>
public static class RecapSchedule
{
    /// <summary>The most recent Sunday 18:00 that has come around by <paramref name="now"/>.</summary>
    public static DateTime LastSundayEvening(DateTime now)
    {
        // DayOfWeek counts Sunday as zero, so this steps back to the Sunday on or before today.
        // Wednesday 10:00 goes back three days to that Sunday 18:00; Sunday 09:00 stays on today,
        // whose 18:00 is still ahead, so the previous Sunday 18:00 is returned.
        var sunday = now.Date.AddDays(-(int)now.DayOfWeek);
        var evening = sunday.AddHours(18);
        return evening > now ? evening.AddDays(-7) : evening;
    }

    /// <summary>
    /// Due once per crossing, not once per process start. Starting the app on
    /// Monday must not produce a digest for a week that has not happened yet,
    /// and must produce one for the week that has — today, not at next Sunday.
    /// Never shown before means due.
    ///
    /// Compared to the BOUNDARY rather than "has seven days passed": seven days
    /// measured from when it last ran drifts later every time it ships on a
    /// different day.
    /// </summary>
    public static bool IsDue(DateTime now, DateTime? lastShown) =>
        lastShown is not { } last || last < LastSundayEvening(now);
}
