/*
 * Plans quality and frame-rate edits for an Unreal game's GameUserSettings.ini. LevelFor turns the
 * PC's tier into a level for each setting. Plan reads each known sg key through TextSettings,
 * records the before and after values as level names, and rewrites the number in place. It also
 * changes FrameRateLimit when the file stores it with a decimal point. Subclasses only supply a
 * game's id, name, executable names and path parts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Drarimex.Core.Games;

/// <summary>
/// A game that settles its graphics quality from one number per subject, the way
/// every current Unreal title does, kept in its GameUserSettings.ini. This writes
/// those numbers and the frame-rate limit in that file, the same as the game's
/// graphics menu.
/// </summary>
public class UnrealProfile : IGameProfile
{
    private readonly string _id;
    private readonly string _name;
    private readonly string[] _relativeFile;

    /// <summary>The platform folder names a game's config may sit under.</summary>
    private static readonly string[] ConfigFolders = { "Windows", "WindowsClient", "WindowsNoEditor" };

    public UnrealProfile(string id, string name, string[] exeNames, string[] relativeFile)
    {
        _id = id; _name = name; _relativeFile = relativeFile;
        ExeNames = exeNames;
    }
    public string Id => _id;
    public string Name => _name;
    public IReadOnlyList<string> ExeNames { get; }
    /// <summary>
    /// This is virtual so a game can word its own note; Fortnite overrides it.
    /// </summary>
    public virtual string Note => $"Changes the quality settings and frame-rate limit in {_name}'s own settings, the same as its graphics menu. Resolution and display mode are left as they are. {_name} must be closed.";

    /// <summary>
    /// The index is the number stored in the sg keys. Cinematic (4) can only appear as a before
    /// value, since LevelFor never goes above 3.
    /// </summary>
    private static readonly string[] Levels = { "Low", "Medium", "High", "Epic", "Cinematic" };

    /// <summary>One number per subject, and which ones are the expensive ones.</summary>
    private static readonly (string key, string label, bool heavy, bool cheap)[] Groups =
    {
        ("sg.ViewDistanceQuality", "View Distance", false, true),
        ("sg.TextureQuality", "Textures", false, true),
        ("sg.ShadowQuality", "Shadows", true, false),
        ("sg.GlobalIlluminationQuality", "Global Illumination", true, false),
        ("sg.ReflectionQuality", "Reflections", true, false),
        ("sg.AntiAliasingQuality", "Anti-Aliasing & Super Resolution", false, false),
        ("sg.EffectsQuality", "Effects", false, false),
        ("sg.PostProcessQuality", "Post Processing", false, false),
        ("sg.FoliageQuality", "Foliage", false, false),
        ("sg.ShadingQuality", "Shading", false, false),
    };

    /// <summary>
    /// The level (0 Low to 3 Epic) a setting gets on this PC: one per tier, a step
    /// higher for cheap settings, and a step lower for heavy ones on a mid-range PC.
    /// </summary>
    public static int LevelFor(GamingPower pc, bool heavy, bool cheap)
    {
        // Tier 5 maps to 3, tiers 4 and 3 to 2, tier 2 to 1, and any other tier, including 0 and
        // 1, to 0.
        int level = pc.Tier switch { 5 => 3, 4 or 3 => 2, 2 => 1, _ => 0 };
        // Only tiers 1 to 4 get the step up: tier 5 is already at 3, and tier 0 stays Low. For
        // example, on tier 3, textures go from 2 to 3 (Epic), while shadows, being heavy, go from
        // 2 to 1 (Medium).
        if (cheap && pc.Tier is >= 1 and <= 4) level++;
        if (heavy && pc.Tier == 3) level--;
        // The clamp keeps the result a valid index into Levels.
        return Math.Clamp(level, 0, 3);
    }

    /// <summary>
    /// The game's file under LocalAppData, at its own path first, then under each of the other
    /// platform folders, since a game can move between them from one release to the next.
    /// </summary>
    public string? FindFile(GamePlaces places)
    {
        var platform = Array.FindIndex(_relativeFile, p => Array.IndexOf(ConfigFolders, p) >= 0);
        var tries = platform < 0
            ? new[] { _relativeFile }
            : ConfigFolders.OrderBy(f => f != _relativeFile[platform]).Select(f => _relativeFile.Select((p, i) => i == platform ? f : p).ToArray());
        return tries.Select(parts => Path.Combine([places.LocalAppData, .. parts])).FirstOrDefault(File.Exists);
    }

    public GamePlan Plan(string file, string content, GamingPower pc)
    {
        // Shows 0 to 4 as level names; any other text, such as -1 or a word, is shown as stored.
        string Show(string v) => int.TryParse(v, out var i) && i is >= 0 and <= 4 ? Levels[i] : v;
        var text = TextSettings.Ini(content);
        // The file is refused before any change if it lacks sg.ShadowQuality.
        if (text.Get("sg.ShadowQuality") is null)
            throw new FormatException("This does not look like " + _name + "'s settings file.");

        var changes = new List<GameSettingChange>();
        foreach (var (key, label, heavy, cheap) in Groups)
        {
            // Keys absent from the file are skipped, since Set never adds a line.
            if (text.Get(key) is null) continue;
            int level = LevelFor(pc, heavy, cheap);
            string why = heavy
                ? level == 3
                    ? "Full Lumen lighting and shadows: your graphics card carries them."
                    : "Lighting and shadows cost the most frames in " + _name + "; this level keeps it smooth on this PC."
                : cheap
                    ? "Costs little speed and shows straight away, so it sits a step higher where the card allows."
                    : level == 3
                        ? "Epic, as your graphics card has room for it."
                        : "Matched to a " + pc.TierName.ToLowerInvariant() + " PC.";
            // The before value must be read before Set below overwrites it.
            changes.Add(new GameSettingChange(label, Show(text.Get(key)!), Levels[level], why));
            text.Set(key, level.ToString(CultureInfo.InvariantCulture));
        }
        var fps = text.Get("FrameRateLimit");
        if (fps is not null && fps.Contains('.'))  // the game writes it fractional; a whole number is something else
        {
            int target = pc.TargetFps;
            string shown = double.TryParse(fps, NumberStyles.Float, CultureInfo.InvariantCulture, out var now)
                           ? now > 0 ? $"{now:0} fps" : "Unlimited" : fps;
            changes.Add(new GameSettingChange("Frame Rate Limit", shown, $"{target} fps",
                $"Matches your {pc.RefreshHz} Hz screen. Frames past that are never shown; capping there keeps frame times even and the PC cooler."));
            // Six decimals keep the fractional form the check above looks for; a target of 144
            // writes "144.000000".
            text.Set("FrameRateLimit", target.ToString("0.000000", CultureInfo.InvariantCulture));
        }
        // The edited text goes back inside the GamePlan; nothing is saved here.
        return new GamePlan(Id, file, changes, text.Content);
    }
}

/// <summary>Fortnite's Video settings, which are exactly these keys.</summary>
public sealed class FortniteProfile : UnrealProfile
{
    /// <summary>
    /// Fortnite's config sits under WindowsClient, and its settings file is found by the path parts
    /// given here.
    /// </summary>
    public FortniteProfile() : base("fortnite", "Fortnite",
        new[] { "FortniteClient-Win64-Shipping.exe", "FortniteLauncher.exe" },
        new[] { "FortniteGame", "Saved", "Config", "WindowsClient", "GameUserSettings.ini" }) { }
    public override string Note => "Changes the quality settings and Frame Rate Limit in Fortnite's own settings, the same as its Video menu. "
        + "Rendering mode, resolution and 3D resolution are left as they are. Fortnite must be closed.";
}
/// <summary>
/// Unlike Fortnite, this profile and the ones below it keep the general Note from UnrealProfile.
/// </summary>
public sealed class MarvelRivalsProfile : UnrealProfile
{
    public MarvelRivalsProfile() : base("marvel-rivals", "Marvel Rivals",
        new[] { "Marvel-Win64-Shipping.exe" },
        new[] { "Marvel", "Saved", "Config", "Windows", "GameUserSettings.ini" }) { }
}
public sealed class PalworldProfile : UnrealProfile
{
    public PalworldProfile() : base("palworld", "Palworld",
        new[] { "Palworld-Win64-Shipping.exe", "Palworld.exe" },
        new[] { "Pal", "Saved", "Config", "Windows", "GameUserSettings.ini" }) { }
}
public sealed class PubgProfile : UnrealProfile
{
    /// <summary>
    /// PUBG's config sits under WindowsNoEditor rather than Windows.
    /// </summary>
    public PubgProfile() : base("pubg", "PUBG: Battlegrounds",
        new[] { "TslGame.exe" },
        new[] { "TslGame", "Saved", "Config", "WindowsNoEditor", "GameUserSettings.ini" }) { }
}
public sealed class SatisfactoryProfile : UnrealProfile
{
    public SatisfactoryProfile() : base("satisfactory", "Satisfactory",
        new[] { "FactoryGame-Win64-Shipping.exe", "FactoryGameSteam-Win64-Shipping.exe", "FactoryGameEGS-Win64-Shipping.exe" },
        new[] { "FactoryGame", "Saved", "Config", "Windows", "GameUserSettings.ini" }) { }
}
public sealed class HogwartsLegacyProfile : UnrealProfile
{
    public HogwartsLegacyProfile() : base("hogwarts-legacy", "Hogwarts Legacy",
        new[] { "HogwartsLegacy.exe" },
        new[] { "Hogwarts Legacy", "Saved", "Config", "WindowsNoEditor", "GameUserSettings.ini" }) { }
}
public sealed class TheFinalsProfile : UnrealProfile
{
    public TheFinalsProfile() : base("the-finals", "The Finals",
        new[] { "Discovery.exe" },
        new[] { "Discovery", "Saved", "Config", "WindowsClient", "GameUserSettings.ini" }) { }
}
public sealed class DeadByDaylightProfile : UnrealProfile
{
    public DeadByDaylightProfile() : base("dead-by-daylight", "Dead by Daylight",
        new[] { "DeadByDaylight-Win64-Shipping.exe", "DeadByDaylight-EGS-Shipping.exe" },
        new[] { "DeadByDaylight", "Saved", "Config", "WindowsClient", "GameUserSettings.ini" }) { }
}
public sealed class WukongProfile : UnrealProfile
{
    public WukongProfile() : base("black-myth-wukong", "Black Myth: Wukong",
        new[] { "b1-Win64-Shipping.exe" },
        new[] { "b1", "Saved", "Config", "Windows", "GameUserSettings.ini" }) { }
}
public sealed class Remnant2Profile : UnrealProfile
{
    public Remnant2Profile() : base("remnant-2", "Remnant II",
        new[] { "Remnant2-Win64-Shipping.exe" },
        new[] { "Remnant2", "Saved", "Config", "Windows", "GameUserSettings.ini" }) { }
}
public sealed class ReadyOrNotProfile : UnrealProfile
{
    public ReadyOrNotProfile() : base("ready-or-not", "Ready or Not",
        new[] { "ReadyOrNot-Win64-Shipping.exe", "ReadyOrNotSteam-Win64-Shipping.exe" },
        new[] { "ReadyOrNot", "Saved", "Config", "Windows", "GameUserSettings.ini" }) { }
}
