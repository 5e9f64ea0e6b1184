/*
 * Builds the weekly and yearly recaps from restore points, saved snapshot versions, and session
 * and work-mode histories, then turns a weekly recap into two localized card lines. The snapshot
 * listing runs on a thread-pool task. If the disk refuses it, it reads as no copies, so a locked
 * folder shrinks the recap instead of failing it. In demo mode the year gets sample stats, two
 * sample proof readings and one sample cleanup. Summary and Note both join their fragments with "
 * · ", pass every fragment through T, and leave out any figure that is zero.
 */
using Drarimex.App.ViewModels;
using Drarimex.Core.Localization;
using Drarimex.Core.Proof;
using Drarimex.Core.Recap;
using Drarimex.Core.Restore;
using Drarimex.Core.Snapshots;

namespace Drarimex.App.Platform;

/// <summary>Reads what the week and the year were, off to one side of the UI thread.</summary>
public static class Recaps
{
    /// <summary>This week. Honest about missing sources: a store we cannot read reads as empty.</summary>
    public static async Task<WeeklyRecap> BuildAsync(AppServices s)
    {
        var points = await s.Store.ListAsync();

        // Every saved version of every snapshot file adds one timestamp, so WeeklyRecap.Build gets
        // a flat list of times with no per-file grouping.
        var savedAt = await Task.Run(() =>
        {
            try { return s.Snapshots.Store.List().SelectMany(f => f.Versions).Select(v => v.TakenAt).ToList(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return new List<DateTime>(); }
        });

        return WeeklyRecap.Build(
            DateTimeOffset.Now,
            s.Sessions.History,
            points,
            savedAt,
            s.WorkModes.History);
    }

    /// <summary>
    /// Your year. "Copies I could not write" comes from the proof of <paramref name="year"/> — a daily
    /// count no longer holds a month of days.
    /// </summary>
    public static async Task<Wrapped> BuildWrappedAsync(AppServices s, int year)
    {
        var points = await s.Store.ListAsync();
        var proof = await s.Proof.ListAsync();

        var appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Drarimex");
        // Stats loading shares this task with the snapshot listing, but only the listing sits
        // inside the try. An exception from YearStatsStore.Load propagates out of the await.
        var (stats, savedAt) = await Task.Run(() =>
        {
            var st = s.IsDemo ? YearStats.Sample(year) : new YearStatsStore(appData).Load(year);
            try { return (st, s.Snapshots.Store.List().SelectMany(f => f.Versions).Select(v => v.TakenAt).ToList()); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return (st, new List<DateTime>()); }
        });

        // Demo mode replaces the proof readings outright but appends to the real points, so real
        // cleanups still count alongside the sample one.
        if (s.IsDemo)
        {
            proof =
            [
                new ProofReading { TakenAt = new DateTimeOffset(year, 1, 12, 9, 0, 0, TimeSpan.Zero), Values = new Dictionary<string, double> { ["startup"] = 41.2 } },
                new ProofReading { TakenAt = new DateTimeOffset(year, 11, 30, 9, 0, 0, TimeSpan.Zero), Values = new Dictionary<string, double> { ["startup"] = 27.9 } },
            ];
            points =
            [
                .. points,
                new RestorePoint { Action = "cleanup", Title = "Clean up", Change = "Sample", CreatedAt = new DateTimeOffset(year, 6, 1, 9, 0, 0, TimeSpan.Zero), BytesFreed = 51539607552 },
            ];
        }

        return Wrapped.Build(stats, points, savedAt, proof);
    }

    /// <summary>One calm sentence → recap card.</summary>
    public static string Summary(WeeklyRecap r)
    {
        if (r.IsEmpty) return T("Games played, space freed and changes made this week show here.");

        var parts = new List<string>();
        if (r.TopGame is { } game) parts.Add(string.Format(T("Mostly {0}"), game));
        if (r.BestFps is { } fps) parts.Add(string.Format(T("best {0:0} FPS"), fps));
        // Session wording appears only when there were sessions. With Sessions 4 and HotSessions 0
        // it reads "cool all week"; with HotSessions 3 it reads "3 hot sessions".
        if (r.Sessions > 0) parts.Add(r.HotSessions == 0 ? T("cool all week")
                                : r.HotSessions == 1 ? T("1 hot session")
                                : string.Format(T("{0} hot sessions"), r.HotSessions));
        if (r.Copies > 0) parts.Add(r.Copies == 1 ? T("1 project copy kept") : string.Format(T("{0} project copies kept"), r.Copies));
        // Less than a minute in work mode is left out rather than shown as a near-zero duration.
        if (r.FocusTime >= TimeSpan.FromMinutes(1)) parts.Add(string.Format(T("{0} in work mode"), Format.Duration(r.FocusTime)));
        // This fallback keeps parts non-empty when IsEmpty is false but no figure qualifies, so
        // s[0] below always has a character.
        if (parts.Count == 0) parts.Add(T("Your PC, looked after"));

        var s = string.Join(" · ", parts);
        // Capitalizes only after joining, so whichever fragment comes first leads. For example,
        // "cool all week" alone becomes "Cool all week.".
        return char.ToUpper(s[0]) + s[1..] + ".";
    }

    /// <summary>The rest of the numbers, for the card's secondary line.</summary>
    public static string Note(WeeklyRecap r)
    {
        var parts = new List<string>();
        if (r.PlayTime > TimeSpan.Zero) parts.Add(string.Format(T("{0} of play"), Format.Duration(r.PlayTime)));
        if (r.BytesFreed > 0) parts.Add(string.Format(T("{0} freed"), Format.Bytes(r.BytesFreed)));
        if (r.Changes > 0) parts.Add(r.Changes == 1 ? T("1 change") : string.Format(T("{0} changes"), r.Changes));
        if (r.Copies > 0) parts.Add(r.Copies == 1 ? T("1 project copy kept") : string.Format(T("{0} project copies kept"), r.Copies));

        // The click prompt is always appended, whatever the counts; with no parts it stands alone.
        return (parts.Count > 0 ? string.Join(" · ", parts) + ". " : "") + T("Click to see your week.");
    }

    /// <summary>
    /// Fragments are translated first and their placeholders filled afterwards, so translations
    /// must keep the {0} slots.
    /// </summary>
    internal static string T(string x) => Translator.T(x);
}
