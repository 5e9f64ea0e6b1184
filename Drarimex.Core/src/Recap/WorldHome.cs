/*
 * Sorts fix rules into gaming, creative or both from two fixed lists of rule IDs, and picks the
 * sessions the gaming home card shows. WorldOf is the single classification and Belongs turns it
 * into a yes or no for one page, so every page filtering the same fixes agrees. LastGame and
 * FpsGain only read the session lists they are given and keep no state.
 */
using System.Linq;
using Drarimex.Core.Sensors;

namespace Drarimex.Core.Recap;

/// <summary>
/// Which world a fix lives in, by RULE rather than by matcher.
///
/// Gaming and creative work each have their own home. Which world shows which
/// notices is decided here, once, rather than re-derived in each place it is
/// rendered — because more than one page reads the same fixes, and a notice
/// that appeared on one page must not be missing from the other.
///
/// Keyed on RULE ID, not matcher kind: a matcher says what a check looks at,
/// a rule says what it MEANS. Two rules on the same check are routinely in
/// different worlds (display-below-max-refresh vs display-below-75-refresh),
/// and "who wants this" has nothing to say about the check itself.
/// </summary>
public static class WorldHome
{
    /// <summary>Gaming work: nothing that costs framerate or input lag.</summary>
    private static readonly HashSet<string> Gaming = new(StringComparer.OrdinalIgnoreCase)
    {
        "display-below-max-refresh",
        "game-mode-off",
        "gpu-scheduling-off",
    };

    /// <summary>Creative work: render and memory headroom for apps.</summary>
    private static readonly HashSet<string> Creative = new(StringComparer.OrdinalIgnoreCase)
    {
        "gpu-studio-driver",
        "low-memory-for-3d",
        "drive-nearly-full",
    };

    /// <summary>
    /// Unknown rules are BOTH, deliberately: a fix no list claims must still be
    /// visible under one world or the other, and "in both" is the home for a
    /// thing nobody has categorised — which is where every new rule starts.
    /// </summary>
    public static FixWorld WorldOf(string ruleId) =>
        Gaming.Contains(ruleId)   ? FixWorld.Gaming   :
        Creative.Contains(ruleId) ? FixWorld.Creative :
        FixWorld.Both;

    /// <summary>
    /// A rule classed as Both passes for either page; any other rule must match the page asked for,
    /// so a gaming rule returns false when gaming is false.
    /// </summary>
    public static bool Belongs(string ruleId, bool gaming) =>
        WorldOf(ruleId) is FixWorld.Both ||
        WorldOf(ruleId) == (gaming ? FixWorld.Gaming : FixWorld.Creative);

    /// <summary>
    /// The last finished session — what the gaming home card names, and what
    /// its rate action acts on.
    /// </summary>
    public static GameSession? LastGame(IEnumerable<GameSession> sessions) =>
        sessions
            .Where(s => s.Game.Length > 0)
            .OrderByDescending(s => s.Ended)
            .FirstOrDefault();

    /// <summary>
    /// The before/after framerate claim for a game — "62 → 71" made real.
    ///
    /// The AVERAGE, never the peak: the peak is one lucky second, and a card
    /// built on it would show a number that cannot be reproduced.
    ///
    /// Needs just two sessions of the same game, in order; the first and the
    /// last are compared, and only a gain of at least one frame counts.
    /// </summary>
    public static (string Game, double Before, double After)? FpsGain(IEnumerable<GameSession> sessions)
    {
        // Sessions without a positive average drop out before grouping, so they neither count
        // toward the two needed nor serve as the first or last. Among games whose last average
        // beats their first by at least one frame, the largest gain wins: 62 then 71 gives a gain
        // of 9, while 62 then 62.5 is discarded. The cast to a nullable tuple makes an empty
        // result null instead of a default tuple.
        return sessions
            .Where(s => s.Frames is { AvgFps: > 0 })
            .GroupBy(s => s.Game, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderBy(s => s.Started).ToList())
            .Where(l => l.Count >= 2)
            .Select(l => (l[0].Game, Before: l[0].Frames!.AvgFps, After: l[^1].Frames!.AvgFps))
            .Where(c => c.After - c.Before >= 1)
            .OrderByDescending(c => c.After - c.Before)
            .Cast<(string Game, double Before, double After)?>()
            .FirstOrDefault();
    }
}
