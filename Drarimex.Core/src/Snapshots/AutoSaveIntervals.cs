/*
 * The choices for how often chosen files are copied, and the clock that says a copy is due. A
 * stored value off the ladder is read as the nearest step on it.
 */
namespace Drarimex.Core.Snapshots;

public static class AutoSaveIntervals
{
    /// <summary>Minutes between copies, shortest first; 10 is the default.</summary>
    public static IReadOnlyList<int> Minutes { get; } = [10, 15, 60];

    /// <summary>The step nearest to a stored value; on a tie the shorter one.</summary>
    public static int Normalize(int minutes) =>
        Minutes.OrderBy(m => Math.Abs(m - minutes)).ThenBy(m => m).First();

    /// <summary>True once a whole interval has passed since the previous copy.</summary>
    public static bool IsDue(DateTime previous, DateTime now, int minutes) =>
        now - previous >= TimeSpan.FromMinutes(Normalize(minutes));
}
