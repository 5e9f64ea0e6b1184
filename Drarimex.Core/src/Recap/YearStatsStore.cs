/*
 * Turns single game sessions and work-mode periods into running yearly totals, kept as one JSON
 * file per calendar year. Each Add picks the year from the local end time, loads that year's
 * record (or an empty one), folds the item in through a With method and writes the result back.
 * YearStats is never changed in place: every With copies its dictionaries and returns a new
 * record.
 */
using System.Text.Json;
using Drarimex.Core.Sensors;
using Drarimex.Core.WorkModes;

namespace Drarimex.Core.Recap;

/// <summary>A year's worth of session data, per game.</summary>
public sealed record YearStats
{
    public int Year { get; init; }
    public int Sessions { get; init; }
    public int HotSessions { get; init; }
    /// <summary>Playtime per game, in total minutes.</summary>
    public Dictionary<string, double> GameMinutes { get; init; } = new();
    /// <summary>FPS span per game: first average / latest average / highest across sessions.</summary>
    public Dictionary<string, FpsSpan> Fps { get; init; } = new();
    /// <summary>Creative-mode time per trigger, in total minutes.</summary>
    public Dictionary<string, double> CreativeMinutes { get; init; } = new();

    /// <summary>
    /// Adds one session: its minutes go to the game's total, and it counts once in Sessions and
    /// also in HotSessions when rated TooHot.
    /// </summary>
    public YearStats With(GameSession s)
    {
        // The copy is needed because with copies only the dictionary reference, so editing a
        // shared dictionary would also change this record.
        var minutes = new Dictionary<string, double>(GameMinutes);
        minutes[s.Game] = minutes.GetValueOrDefault(s.Game) + s.Length.TotalMinutes;

        var fps = new Dictionary<string, FpsSpan>(Fps);
        // Sessions without a positive average FPS add play time but leave the span alone. The
        // first one fills all three slots; later ones raise Best and replace Last, so (118, 161,
        // 174) plus 150 gives (118, 150, 174).
        if (s.Frames is { AvgFps: > 0 } f)
            fps[s.Game] = fps.TryGetValue(s.Game, out var span)
                ? span with { Last = f.AvgFps, Best = Math.Max(span.Best, f.AvgFps) }
                : new(f.AvgFps, f.AvgFps, f.AvgFps);

        return this with
        {
            Sessions = Sessions + 1,
            HotSessions = HotSessions + (s.Rating == GameRating.TooHot ? 1 : 0),
            GameMinutes = minutes,
            Fps = fps,
        };
    }

    /// <summary>Creative-mode uptime adds to the trigger's total.</summary>
    public YearStats With(WorkModeHistoryEntry e)
    {
        // Other kinds return this same instance unchanged.
        if (e.Kind != WorkModeKind.Creative) return this;
        var minutes = new Dictionary<string, double>(CreativeMinutes);
        minutes[e.Trigger] = minutes.GetValueOrDefault(e.Trigger) + (e.Ended - e.Started).TotalMinutes;
        return this with { CreativeMinutes = minutes };
    }

    /// <summary>Sample year with fixed figures.</summary>
    public static YearStats Sample(int year) => new()
    {
        Year = year, Sessions = 214, HotSessions = 0,
        GameMinutes = new() { ["Roblox"] = 9840, ["Fortnite"] = 3120, ["Minecraft"] = 1450 },
        Fps = new()
        {
            ["Roblox"] = new(118, 161, 174),
            ["Fortnite"] = new(142, 158, 171),
        },
        CreativeMinutes = new() { ["Rhino"] = 11400, ["Blender"] = 2260 },
    };
}

/// <summary>
/// Year-in-review stats as one small JSON file per year.
/// </summary>
public sealed class YearStatsStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private string folder;

    public YearStatsStore(string folder)
    {
        this.folder = folder;
    }

    private string PathFor(int year) => Path.Combine(folder, $"year-{year}.json");

    /// <summary>
    /// A missing file, unreadable JSON, a JSON null or an I/O error all give an empty record for
    /// the year, so callers never get null. Update asks with throwIfUnreadable, so an I/O error
    /// leaves the file as it is instead of writing an empty year over it.
    /// </summary>
    public YearStats Load(int year, bool throwIfUnreadable = false)
    {
        try
        {
            return PathFor(year) is var f && File.Exists(f)
                ? JsonSerializer.Deserialize<YearStats>(File.ReadAllText(f), Json) ?? new() { Year = year }
                : new() { Year = year };
        }
        catch (Exception ex) when (ex is JsonException || ex is IOException && !throwIfUnreadable)
        {
            return new() { Year = year };
        }
    }

    /// <summary>
    /// A session ending just after local midnight on New Year's Day counts toward the new year.
    /// </summary>
    public void Add(GameSession s) =>
        Update(s.Ended.LocalDateTime.Year, y => y.With(s));

    public void Add(WorkModeHistoryEntry e) =>
        Update(e.Ended.LocalDateTime.Year, y => y.With(e));

    private void Update(int year, Func<YearStats, YearStats> change)
    {
        // I/O and permission errors are swallowed, so the item is simply not counted.
        try
        {
            var next = change(Load(year, throwIfUnreadable: true));
            Directory.CreateDirectory(folder);
            // Writing to a side file and then moving it over the real one means a failed write
            // leaves the previous file in place rather than a half-written one.
            var tmp = PathFor(year) + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(next, Json));
            File.Move(tmp, PathFor(year), overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* stats are best-effort */ }
    }
}
