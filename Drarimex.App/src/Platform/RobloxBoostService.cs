/*
 * Keeps the Roblox boost level the player applied and the Fast Flags it writes into every
 * ClientAppSettings.json that Roblox and its launchers read. The level is kept in a small JSON
 * file; with nothing stored nothing was ever applied, and the level reads as Optimal. KeepApplied
 * writes the flags again into any target that lost them, which is what a Roblox update does, since
 * each update brings a new version folder. Restore puts back the files and the level that a restore
 * point holds, for both undo handlers.
 */
using System.Text.Json;
using Drarimex.Core.Doctor;
using Drarimex.Core.Games;
using Drarimex.Core.Restore;

namespace Drarimex.App.Platform;

/// <summary>The Roblox boost level in force, and its Fast Flags in every file Roblox reads them from.</summary>
public sealed class RobloxBoostService
{
    /// <summary>The restore-point action of a boost change.</summary>
    public const string ActionName = "roblox-boost";

    /// <summary>Where the applied level is remembered between runs.</summary>
    private readonly string _file;
    private readonly GamePlaces _places;
    private readonly string? _programFilesX86;

    /// <summary>
    /// A missing, unreadable or malformed file reads as nothing applied.
    /// </summary>
    internal RobloxBoostService(string file, GamePlaces places, string? programFilesX86)
    {
        _file = file;
        _places = places;
        _programFilesX86 = programFilesX86;
        try
        {
            if (File.Exists(file)) Applied = JsonSerializer.Deserialize<State>(File.ReadAllText(file))?.Level;
        }
        catch (Exception ex) when (ex is JsonException or IOException) { }
    }

    /// <summary>The level last applied, or null when none is.</summary>
    internal RobloxBoostLevel? Applied { get; private set; }

    /// <summary>The level in force: the one last applied, or Optimal when none was.</summary>
    public RobloxBoostLevel Level => Applied ?? RobloxBoostLevel.Optimal;

    /// <summary>Remembers the level applied; null forgets it, so nothing is kept applied.</summary>
    internal void Keep(RobloxBoostLevel? level)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        if (level is { } l) File.WriteAllText(_file, JsonSerializer.Serialize(new State(l)));
        else File.Delete(_file);
        Applied = level;
    }

    /// <summary>Every ClientAppSettings.json Roblox or a launcher reads, found anew each time.</summary>
    private IReadOnlyList<string> Targets() => RobloxBoost.Targets(_places, _programFilesX86);

    /// <summary>A file not there yet reads as empty.</summary>
    private static string Read(string file) => File.Exists(file) ? File.ReadAllText(file) : "";

    private static void Save(string file, string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, content);
    }

    /// <summary>The launchers (Bloxstrap and friends) whose own Fast Flag list is changed too.</summary>
    public IReadOnlyList<string> LaunchersFound() =>
        Targets().Select(RobloxBoost.LauncherOf).OfType<string>().Distinct().ToList();

    /// <summary>What this level's flags would change, read from the first file Roblox reads them from.</summary>
    public IReadOnlyList<GameSettingChange> Preview(RobloxBoostLevel level, GamingPower power) =>
        RobloxBoost.Plan(Targets().Select(Read).FirstOrDefault() ?? "", level, power).changes;

    /// <summary>
    /// Writes the level's flags into every target and returns each one's text as it was. Every
    /// plan is made first, so a file that isn't JSON refuses the whole write before anything is
    /// written.
    /// </summary>
    internal Dictionary<string, string> Write(RobloxBoostLevel level, GamingPower power)
    {
        var was = Targets().ToDictionary(t => t, Read);
        var next = was.ToDictionary(p => p.Key, p => RobloxBoost.Plan(p.Value, level, power).content);
        foreach (var (target, content) in next) Save(target, content);
        return was;
    }

    /// <summary>
    /// Writes the applied level's flags into each target that no longer carries them, as after a
    /// Roblox update. Does nothing while no level is applied; a file that isn't JSON is left as it
    /// is.
    /// </summary>
    public void KeepApplied(GamingPower power)
    {
        if (Applied is not { } level) return;
        foreach (var target in Targets())
        {
            var now = Read(target);
            if (RobloxBoost.Carries(now, level, power)) continue;
            try { Save(target, RobloxBoost.Plan(now, level, power).content); }
            catch (FormatException) { }
        }
    }

    /// <summary>
    /// Puts back each file the point holds by its full path (an empty text was a file that wasn't
    /// there, so it is deleted) and, when it holds one, the level that was applied before.
    /// </summary>
    internal void Restore(RestorePoint point)
    {
        foreach (var (path, content) in point.Previous.Where(p => Path.IsPathRooted(p.Key)))
            if (content.Length == 0) File.Delete(path);
            else Save(path, content);
        if (point.Previous.TryGetValue("level-before", out var before))
            Keep(Enum.TryParse<RobloxBoostLevel>(before, out var level) ? level : null);
    }

    /// <summary>The remembered level, as the file keeps it.</summary>
    private sealed record State(RobloxBoostLevel Level);

    /// <summary>Lets Undo changes take back a Roblox boost change. Boost levels are applied from Game settings, never as a fix.</summary>
    public sealed class Undo(RobloxBoostService boost) : IFixHandler
    {
        public string Action => ActionName;

        public Task<RestorePoint> ApplyAsync(Finding finding, CancellationToken ct = default) =>
            throw new NotSupportedException("The Roblox boost is changed from Game settings.");

        public Task UndoAsync(RestorePoint point, CancellationToken ct = default) =>
            Task.Run(() => boost.Restore(point), ct);
    }
}
