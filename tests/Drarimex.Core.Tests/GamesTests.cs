/*
 * Each game profile's Plan reads a config file's text and, for the sample PC, returns the changed
 * settings with before and after values and the rewritten content. The tests also cover the
 * launcher flag file and its targets, the once-per-hardware auto-match state and its store, and
 * config-file search.
 */
using Drarimex.Core.Games;

namespace Drarimex.Core.Tests;

public class GamesTests : TempFolderTests
{
    // A high-tier PC on a 144 Hz screen with a strong processor and plenty of memory.
    private static readonly GamingPower Pc = new(3, "RTX 4060", true, 2560, 1440, 144, 16, 32, "");


    [Fact]
    public void UnrealPlanSetsEachGroupByItsWeightAndCapsTheFrameRate()
    {
        // Texture level 0 rises to the top level, shadows at 3 drop to Medium, and an unlimited
        // limit becomes the PC's 144 Hz; unchanged settings are left out of the list.
        var plan = new FortniteProfile().Plan("f.ini",
            "[ScalabilityGroups]\nsg.TextureQuality=0\nsg.ShadowQuality=3\n[/Script/FortniteGame.FortniteGameUserSettings]\nFrameRateLimit=0.000000\n", Pc);

        Assert.Equal(["Textures: Low → Epic", "Shadows: Epic → Medium", "Frame Rate Limit: Unlimited → 144 fps"],
            plan.Settings.Select(s => $"{s.Setting}: {s.Before} → {s.After}"));
        Assert.Contains("sg.TextureQuality=3\nsg.ShadowQuality=1\n", plan.NewContent);
        Assert.Contains("FrameRateLimit=144.000000", plan.NewContent);
        // Text without the scalability section cannot be planned and throws.
        Assert.Throws<FormatException>(() => new FortniteProfile().Plan("f.ini", "[Other]\nx=1", Pc));
    }

    [Fact]
    public void MinecraftPlanKeepsTheFileFormatAndCapsAboveTheScreen()
    {
        var plan = new MinecraftProfile().Plan("options.txt",
            "renderDistance:16\nsimulationDistance:12\ngraphicsMode:\"fabulous\"\nmaxFps:260\n", Pc);

        // The key:value format and quotes are kept, and the 260 cap, shown as Unlimited, becomes
        // 150 on this 144 Hz screen.
        Assert.Equal("renderDistance:12\nsimulationDistance:10\ngraphicsMode:\"fancy\"\nmaxFps:150\n", plan.NewContent);
        Assert.Equal("Unlimited", plan.Settings.Single(s => s.Setting == "Max Framerate").Before);
        Assert.True(plan.HasChanges);
    }

    [Fact]
    public void CounterStrikePlanMovesEachSettingToThePreset()
    {
        var plan = new CounterStrikeProfile().Plan("cs2_video.txt",
            "\"video.cfg\"\n{\n\t\"setting.videocfg_shadow_quality\"\t\t\"0\"\n\t\"setting.msaa_samples\"\t\t\"0\"\n}\n", Pc);

        Assert.Equal(["Shadow Quality: Low → High", "Multisampling Anti-Aliasing: None → 4x MSAA"],
            plan.Settings.Select(s => $"{s.Setting}: {s.Before} → {s.After}"));
        Assert.Contains("\"setting.msaa_samples\"\t\t\"4\"", plan.NewContent);
        // A setting line outside the quoted video.cfg block throws.
        Assert.Throws<FormatException>(() => new CounterStrikeProfile().Plan("x", "\"setting.msaa_samples\" \"0\"", Pc));
    }

    [Fact]
    public void RobloxPlanUsesTheLevelItIsGiven()
    {
        const string xml = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<roblox><Item><Properties>\n" +
                           "<token name=\"SavedQualityLevel\">0</token>\n</Properties></Item></roblox>";

        // The lambda supplies the boost level; the default constructor's level gives quality 10.
        var max = new RobloxProfile(() => RobloxBoostLevel.MaxFps).Plan("g.xml", xml, Pc);
        var optimal = new RobloxProfile().Plan("g.xml", xml, Pc);

        Assert.Equal(["Graphics Quality: Automatic → 1", "Maximum Frame Rate: Default (60) → 144"],
            max.Settings.Select(s => $"{s.Setting}: {s.Before} → {s.After}"));
        Assert.StartsWith("<?xml", max.NewContent);
        Assert.Contains("<token name=\"SavedQualityLevel\">1</token>", max.NewContent);
        Assert.Contains("<int name=\"FramerateCap\">144</int>", max.NewContent);
        Assert.Equal("10", optimal.Settings[0].After);
    }

    [Fact]
    public void RobloxBoostWritesItsFlagsKeepsOtherKeysAndFindsEveryTarget()
    {
        // Three flags are written, the sky flag already set is removed, and the unrelated key
        // survives.
        var (changes, content) = RobloxBoost.Plan("{\"Other\": 1, \"FFlagDebugSkyGray\": \"True\"}", RobloxBoostLevel.Optimal, Pc);

        Assert.Equal(["Texture quality: Roblox's choice → Medium", "Anti-aliasing: Roblox's choice → Off",
                      "Grass: Roblox's choice → Off", "Sky: Set → Roblox's choice"],
            changes.Select(c => $"{c.Setting}: {c.Before} → {c.After}"));
        Assert.Contains("\"Other\": 1", content);
        Assert.True(RobloxBoost.Carries(content, RobloxBoostLevel.Optimal, Pc));
        Assert.False(RobloxBoost.Carries(content, RobloxBoostLevel.MaxFps, Pc));
        // Empty content counts as carrying the balanced level, while broken JSON throws instead of
        // being overwritten.
        Assert.True(RobloxBoost.Carries("", RobloxBoostLevel.Balanced, Pc));
        Assert.Throws<FormatException>(() => RobloxBoost.Plan("{not json", RobloxBoostLevel.MaxFps, Pc));

        Directory.CreateDirectory(Path.Combine(Dir, "Roblox", "Versions", "version-old"));
        var player = Directory.CreateDirectory(Path.Combine(Dir, "Roblox", "Versions", "version-new")).FullName;
        File.WriteAllText(Path.Combine(player, "RobloxPlayerBeta.exe"), "");
        Directory.CreateDirectory(Path.Combine(Dir, "Bloxstrap", "Modifications"));

        var targets = RobloxBoost.Targets(new GamePlaces(Dir, "", ""));

        // Only the version folder holding the player exe becomes a target, and the launcher's mods
        // folder is the second target.
        Assert.Equal([Path.Combine(player, "ClientSettings", "ClientAppSettings.json"),
                      Path.Combine(Dir, "Bloxstrap", "Modifications", "ClientSettings", "ClientAppSettings.json")], targets);
        // The game's own folder has no launcher name.
        Assert.Equal([null, "Bloxstrap"], targets.Select(RobloxBoost.LauncherOf));
    }

    [Fact]
    public void AutoMatchHappensOncePerHardwareAndIsKeptByTheStore()
    {
        var plan = new GamePlan("cs2", "f", [new GameSettingChange("A", "1", "2", "")], "");
        var state = new GameAutoState();

        Assert.True(state.ShouldMatch("cs2", Pc, plan));
        var matched = state.With("cs2", Pc);
        Assert.False(matched.ShouldMatch("cs2", Pc, plan));
        // A changed refresh rate changes the hardware signature, so matching runs again.
        Assert.True(matched.ShouldMatch("cs2", Pc with { RefreshHz = 240 }, plan));
        // A plan whose only change keeps the same value is not worth matching.
        Assert.False(state.ShouldMatch("cs2", Pc, plan with { Settings = [new GameSettingChange("A", "2", "2", "")] }));
        Assert.False((state with { Enabled = false }).ShouldMatch("cs2", Pc, plan));

        var store = new GameAutoStore(Path.Combine(Dir, "game-settings.json"));
        store.Save(matched with { Enabled = false });
        var loaded = store.Load();
        Assert.False(loaded.Enabled);
        Assert.Equal(Pc.Signature, loaded.Matched["cs2"]);

        File.WriteAllText(Path.Combine(Dir, "game-settings.json"), "{broken");
        // A broken file loads as default state with no matches rather than throwing.
        Assert.Empty(store.Load().Matched);
    }

    [Fact]
    public void UnrealFindFileTriesThePlatformFolders()
    {
        var places = new GamePlaces(Dir, Dir, Dir);
        var pubg = new PubgProfile();
        // All three places point at the empty Dir, so nothing is found yet.
        Assert.Null(pubg.FindFile(places));

        var moved = Write(Path.Combine("TslGame", "Saved", "Config", "Windows", "GameUserSettings.ini"), "[ScalabilityGroups]");
        Assert.Equal(moved, pubg.FindFile(places));

        var own = Write(Path.Combine("TslGame", "Saved", "Config", "WindowsNoEditor", "GameUserSettings.ini"), "[ScalabilityGroups]");
        // Once both folders hold the file, the WindowsNoEditor one is preferred.
        Assert.Equal(own, pubg.FindFile(places));
    }
}
