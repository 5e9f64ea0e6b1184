/*
 * Saves per-session frame-rate points to a JSON file and reads them back. Add loads the whole
 * file, appends one rounded point for each new sitting that has a positive average, sorts by time,
 * keeps the newest Kept and rewrites the file. Load is the only reader and falls back to an empty
 * list. Nothing is written when no sitting was new.
 */
using System.IO;
using System.Text.Json;

namespace Drarimex.Core.Sensors;

/// <summary>
/// One sitting's frame rate: what was played and what the screen saw. The game is named exactly
/// as sessions name it, so this and session history join on the same name.
/// </summary>
public sealed record FpsPoint(string Game, DateTimeOffset When, double AvgFps, double LowFps, double Minutes);

/// <summary>A moment in the games' story: the driver update, the undervolt. Dated, never guessed.</summary>
public sealed record FpsMarker(DateTimeOffset When, string Label);

/// <summary>
/// The measured frame rate of each finished session, kept between runs.
/// </summary>
/// <remarks>
/// This file writes only when sessions are added, holds measured rows only, and a save is a
/// write-tmp-then-move, so the app being killed mid-write cannot leave half a file behind.
/// </remarks>
public sealed class FpsHistoryStore(string file)
{
    /// <summary>
    /// This is the cap on stored points; after sorting by time, the oldest points beyond this many
    /// are dropped on each write.
    /// </summary>
    public const int Kept = 1000;

    public static string DefaultFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Drarimex", "fps-history.json");

    static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    /// <summary>Add asks with throwIfUnreadable, so a locked file is never written over with a shorter list.</summary>
    public List<FpsPoint> Load(bool throwIfUnreadable = false)
    {
        try
        {
            if (!File.Exists(file)) return [];
            // A missing file, a read or JSON failure, or a file holding JSON null all give an
            // empty list; Add then starts a fresh history, unless the file could not be read.
            return JsonSerializer.Deserialize<List<FpsPoint>>(File.ReadAllText(file), Json) ?? [];
        }
        catch (Exception e) when (e is JsonException || e is IOException && !throwIfUnreadable)
        {
            return [];
        }
    }

    /// <summary>
    /// Turns the finished sittings into points once each. A point is a sitting's fact; the thing
    /// that tells it apart is the game together with the moment it ended.
    /// </summary>
    public void Add(IEnumerable<GameSession> sessions)
    {
        var kept = Load(throwIfUnreadable: true);
        // A sitting's fact is its game AND when it ended: one game reopened a minute later is
        // a different night.
        var have = kept.Select(p => (p.Game, p.When)).ToHashSet();
        var added = false;
        foreach (var s in sessions)
        {
            // Skips sittings without frames or with a zero average, and those whose game and end
            // time are already stored; adding to the set also catches a repeat within the same
            // batch.
            if (s.Frames is not { AvgFps: > 0 } f || !have.Add((s.Game, s.Ended))) continue;
            kept.Add(new FpsPoint(s.Game, s.Ended, Math.Round(f.AvgFps, 1), Math.Round(f.LowFps, 1),
                                  Math.Round(s.Length.TotalMinutes, 1)));
            added = true;
        }

        if (!added) return;

        kept = kept.OrderBy(p => p.When).TakeLast(Kept).ToList();
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var tmp = file + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(kept, Json));
        File.Move(tmp, file, overwrite: true);
    }
}
