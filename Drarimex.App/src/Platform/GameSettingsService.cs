/*
 * Finds, plans and writes each game's own settings. Places says where games keep their files: the
 * user's AppData, Documents and Steam folders when live, and in demo folders of sample settings
 * files seeded on first use. Apply refuses while the game runs or when its file changed since it
 * was read; otherwise it writes the plan and, for Roblox, the boost level's Fast Flags to every
 * target, and returns the restore point that Undo puts back. MatchAutomatically does the same for
 * every installed, closed game not yet matched to this PC's hardware signature.
 */
using System.Diagnostics;
using System.Xml;
using Microsoft.Win32;
using Drarimex.Core.Doctor;
using Drarimex.Core.Games;
using Drarimex.Core.Restore;

namespace Drarimex.App.Platform;

/// <summary>Every game Drarimex can set up, where its settings are, and writing them.</summary>
public sealed class GameSettingsService
{
    /// <summary>The restore-point action of a game-settings change.</summary>
    public const string ActionName = "game-settings";

    private readonly bool _demo;
    private readonly GameAutoStore _autoStore;

    public GameSettingsService(bool demo, string folder)
    {
        _demo = demo;
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        Places = demo
            ? new GamePlaces(Path.Combine(folder, "Local"), Path.Combine(folder, "Roaming"),
                Path.Combine(folder, "Documents"), Path.Combine(folder, "Steam"))
            : new GamePlaces(local, Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), SteamFolder());
        if (demo) Seed(folder);
        // The demo has no Program Files install to look at.
        Boost = new RobloxBoostService(Path.Combine(demo ? folder : Path.Combine(local, "Drarimex"), "roblox-boost.json"),
            Places, demo ? null : Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86));
        Profiles =
        [
            new RobloxProfile(() => Boost.Level), new MinecraftProfile(), new CounterStrikeProfile(),
            new FortniteProfile(), new MarvelRivalsProfile(), new PalworldProfile(), new PubgProfile(),
            new SatisfactoryProfile(), new HogwartsLegacyProfile(), new TheFinalsProfile(),
            new DeadByDaylightProfile(), new WukongProfile(), new Remnant2Profile(), new ReadyOrNotProfile(),
        ];
        _autoStore = new GameAutoStore(demo ? Path.Combine(folder, "game-settings.json") : GameAutoStore.DefaultFile);
        Auto = _autoStore.Load();
    }

    public GamePlaces Places { get; }
    public IReadOnlyList<IGameProfile> Profiles { get; }
    public RobloxBoostService Boost { get; }

    /// <summary>Whether games are matched by themselves, and to which hardware each one was.</summary>
    public GameAutoState Auto { get; private set; }

    public void SaveAuto(GameAutoState state)
    {
        _autoStore.Save(state);
        Auto = state;
    }

    /// <summary>Steam's folder from its own registry value, or null without Steam.</summary>
    private static string? SteamFolder()
    {
        using var k = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
        return (k?.GetValue("SteamPath") as string)?.Replace('/', '\\');
    }

    public static string Read(string file) => File.ReadAllText(file);

    /// <summary>Whether any of the game's programs runs now. Nothing runs in the demo.</summary>
    public bool IsRunning(IGameProfile game)
    {
        if (_demo) return false;
        foreach (var exe in game.ExeNames)
        {
            var found = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe));
            foreach (var p in found) p.Dispose();
            if (found.Length > 0) return true;
        }
        return false;
    }

    /// <summary>
    /// Writes the plan, and with a level Roblox's Fast Flags too. Refused while the game runs, or
    /// when its file is no longer the text the plan was made from. The point keeps each file's
    /// old text by its path, and for Roblox the level applied and the one before it.
    /// </summary>
    public RestorePoint Apply(IGameProfile game, GamePlan plan, string read, RobloxBoostLevel? level, GamingPower power)
    {
        if (IsRunning(game))
            throw new InvalidOperationException($"Close {game.Name} first: it saves its own settings when it closes and would undo these.");
        if (Read(plan.File) != read)
            throw new InvalidOperationException($"{game.Name}'s settings changed since Drarimex read them. Open Game settings again to see them as they are now.");
        var rows = plan.Settings.Where(s => s.Changes).ToList();
        var previous = new Dictionary<string, string>();
        if (level is { } l)
        {
            rows.AddRange(Boost.Preview(l, power).Where(s => s.Changes));
            foreach (var (target, was) in Boost.Write(l, power)) previous[target] = was;
            previous["level"] = l.ToString();
            previous["level-before"] = Boost.Applied?.ToString() ?? "";
            Boost.Keep(l);
        }
        File.WriteAllText(plan.File, plan.NewContent);
        previous[plan.File] = read;
        return new RestorePoint
        {
            Action = ActionName,
            Title = $"{game.Name} settings",
            Change = rows.Count == 0 ? "Already matched" : string.Join(Environment.NewLine, rows.Select(r => $"{r.Setting}: {r.Before} → {r.After}")),
            Previous = previous,
        };
    }

    /// <summary>
    /// Matches every installed game that isn't running and isn't yet matched to this PC's
    /// hardware signature. A game that can't be read or written is left for the next time.
    /// </summary>
    public IReadOnlyList<(IGameProfile Game, RestorePoint Point)> MatchAutomatically(GamingPower power, IReadOnlySet<string> running)
    {
        var matched = new List<(IGameProfile Game, RestorePoint Point)>();
        var auto = Auto;
        foreach (var game in Profiles.Where(p => !p.ExeNames.Any(running.Contains)))
        {
            try
            {
                if (game.FindFile(Places) is not { } file) continue;
                var read = Read(file);
                var plan = game.Plan(file, read, power);
                if (!auto.ShouldMatch(game.Id, power, plan)) continue;
                matched.Add((game, Apply(game, plan, read, game is RobloxProfile ? Boost.Level : null, power)));
                auto = auto.With(game.Id, power);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException
                                           or XmlException or InvalidOperationException) { }
        }
        if (matched.Count > 0) SaveAuto(auto);
        return matched;
    }

    /// <summary>The demo's games: small sample settings files, as each game writes them.</summary>
    private static void Seed(string folder)
    {
        (string Path, string Text)[] samples =
        [
            (@"Local\Roblox\GlobalBasicSettings_13.xml", """
                <?xml version="1.0" encoding="utf-8"?>
                <roblox version="4">
                  <Item class="UserGameSettings" referent="RBX0">
                    <Properties>
                      <token name="SavedQualityLevel">0</token>
                      <int name="FramerateCap">-1</int>
                    </Properties>
                  </Item>
                </roblox>
                """),
            (@"Local\Roblox\Versions\version-demo\RobloxPlayerBeta.exe", "demo"),
            (@"Local\Bloxstrap\Modifications\ClientSettings\ClientAppSettings.json", "{}"),
            (@"Roaming\.minecraft\options.txt", """
                version:3953
                renderDistance:12
                simulationDistance:12
                graphicsMode:1
                ao:true
                maxFps:260
                """),
            (@"Local\FortniteGame\Saved\Config\WindowsClient\GameUserSettings.ini", """
                [ScalabilityGroups]
                sg.ViewDistanceQuality=3
                sg.AntiAliasingQuality=3
                sg.ShadowQuality=3
                sg.GlobalIlluminationQuality=3
                sg.ReflectionQuality=3
                sg.PostProcessQuality=3
                sg.TextureQuality=3
                sg.EffectsQuality=3
                sg.FoliageQuality=3
                sg.ShadingQuality=3

                [/Script/FortniteGame.FortniteGameUserSettings]
                FrameRateLimit=0.000000
                """),
            (@"Steam\userdata\1000\730\local\cfg\cs2_video.txt", """
                "video.cfg"
                {
                	"setting.videocfg_shadow_quality"		"3"
                	"setting.videocfg_texture_detail"		"2"
                	"setting.r_texturefilteringquality"		"5"
                	"setting.videocfg_ao_detail"		"3"
                	"setting.msaa_samples"		"8"
                }
                """),
        ];
        foreach (var (path, text) in samples)
        {
            var file = Path.Combine(folder, path);
            if (File.Exists(file)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, text);
        }
    }

    /// <summary>Lets Undo changes put a game's settings back. Game settings are applied from their own page, never as a fix.</summary>
    public sealed class Undo(GameSettingsService games) : IFixHandler
    {
        public string Action => ActionName;

        public Task<RestorePoint> ApplyAsync(Finding finding, CancellationToken ct = default) =>
            throw new NotSupportedException("Game settings are applied from their own page.");

        public Task UndoAsync(RestorePoint point, CancellationToken ct = default) =>
            Task.Run(() => games.Boost.Restore(point), ct);
    }
}
