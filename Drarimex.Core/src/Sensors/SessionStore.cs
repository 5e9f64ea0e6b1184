/*
 * GameSessionRecorder gathers readings in memory, and Finish reduces them to a GameSession;
 * GameSessionStore then puts that summary at the front of the saved list, keeps the newest 40 and
 * hands it to the year store. Frames must be set before Finish, which copies it at that moment.
 * Every store Add rereads the whole file, so each save is a full load, change and rewrite.
 */
using System.Text.Json;

namespace Drarimex.Core.Sensors;

/// <summary>
/// Collects the readings from a game session and closes it into a <see cref="GameSession"/>.
/// Kept separate from the sensor reader so the averaging and the judgement can be tested.
/// </summary>
public sealed class GameSessionRecorder
{
    /// <summary>
    /// Grows with every Add and is never cleared here; Finish reads all of it each time it is
    /// called.
    /// </summary>
    private readonly List<HeatReading> _readings = new();

    /// The frame-time statistics taken over the same stretch, when PresentMon was there
    /// to do it. Handed in rather than sampled from here: this class collects readings,
    /// it shouldn't know how frames are measured.
    public FrameStats? Frames { get; set; }

    public GameSessionRecorder(string game, DateTimeOffset started)
    {
        Game = game;
        Started = started;
    }

    public string Game { get; }
    public DateTimeOffset Started { get; }

    public void Add(HeatReading r) => _readings.Add(r);

    public GameSession Finish(DateTimeOffset ended)
    {
        // Nulls are dropped before averaging, so a missing value doesn't count as zero: 80, null,
        // 90 gives 85.0. No values at all gives null. Rounded to one decimal.
        static double? Avg(IEnumerable<double?> v)
        {
            var xs = v.OfType<double>().ToList();
            return xs.Count == 0 ? null : Math.Round(xs.Average(), 1);
        }

        // One entry per reading, nulls included, so the heat share below is over every reading.
        var gpus = _readings.Select(r => r.Gpu).ToList();
        // At least 1 so a session with no readings gives shares of 0 rather than dividing by zero.
        // Example: 6 of 50 readings flagged thermal or power-brake gives 0.12, which Rating calls
        // TooHot.
        var n = Math.Max(1, _readings.Count);

        // Only a definite true counts for processor heat; null counts as not hot but still adds to
        // the denominator.
        return new GameSession
        {
            Game = Game,
            Started = Started,
            Ended = ended,
            Readings = _readings.Count,
            GpuUseAvg = Avg(gpus.Select(g => g?.UsePercent)),
            GpuUsePeak = Peak(gpus.Select(g => g?.UsePercent)),
            GpuTempAvg = Avg(gpus.Select(g => g?.TempC)),
            GpuTempPeak = Peak(gpus.Select(g => g?.TempC)),
            GpuPowerAvg = Avg(gpus.Select(g => g?.PowerW)),
            CpuUseAvg = Avg(_readings.Select(r => r.CpuUsePercent)),
            CpuUsePeak = Peak(_readings.Select(r => r.CpuUsePercent)),
            BusiestThreadAvg = Avg(_readings.Select(r => r.BusiestThreadPercent)),
            BusiestThreadPeak = Peak(_readings.Select(r => r.BusiestThreadPercent)),
            Frames = Frames,
            GpuHotShare = gpus.Count(g => g is not null && (g.Limits & (GpuLimit.Thermal | GpuLimit.PowerBrake)) != 0) / (double)n,
            CpuHotShare = _readings.Count(r => r.CpuThermalLimit == true) / (double)n,
        };
    }

    /// <summary>
    /// Same null handling as Avg: largest present value rounded to one decimal, or null when none.
    /// </summary>
    internal static double? Peak(IEnumerable<double?> v)
    {
        var xs = v.OfType<double>().ToList();
        return xs.Count == 0 ? null : Math.Round(xs.Max(), 1);
    }
}

/// <summary>
/// Past sessions, kept to a file so the player can scroll back over a whole evening of
/// playing rather than only what the window has on screen right now (which is short).
/// Only the summaries are kept: a full hour of readings per session would be megabytes
/// of something nobody needed again. One small JSON file, newest first, capped.
/// </summary>
public sealed class GameSessionStore
{
    private readonly string _file;

    public GameSessionStore(string file) => _file = file;

    /// <summary>
    /// Per-user local application data folder, under a Drarimex subfolder.
    /// </summary>
    public static string DefaultFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Drarimex", "game-sessions.json");

    /// <summary>Add asks with throwIfUnreadable, so a locked file is never written over with a shorter list.</summary>
    public List<GameSession> Load(bool throwIfUnreadable = false)
    {
        try
        {
            // A missing file or a JSON null both give an empty list.
            return File.Exists(_file)
                ? JsonSerializer.Deserialize<List<GameSession>>(File.ReadAllText(_file), Json) ?? new()
                : new();
        }
        catch (Exception ex) when (ex is JsonException || ex is IOException && !throwIfUnreadable)
        {
            // Only JSON and IO errors are swallowed; others, such as access being denied, reach
            // the caller.
            return new();  // a corrupt file shouldn't stop the next session being recorded
        }
    }

    public void Add(GameSession s)
    {
        var all = Load(throwIfUnreadable: true);
        // Index 0 keeps the list newest first, so Take(40) below drops the oldest.
        all.Insert(0, s);

        // Creates the folder on the first save.
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        // Written to a side file and then moved over the real one, so a write cut off partway
        // leaves the previous list in place.
        var tmp = _file + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(all.Take(40).ToList(), Json));
        File.Move(tmp, _file, overwrite: true);

        // The same record feeds the year summary.
        new Drarimex.Core.Recap.YearStatsStore(Path.GetDirectoryName(_file)!).Add(s);
    }

    /// <summary>
    /// One shared options object, used for both reading and writing, with indented output.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
}
