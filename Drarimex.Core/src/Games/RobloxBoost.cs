/*
 * Builds Roblox engine flags for a boost level and a PC's strength, merges them into the text of
 * ClientAppSettings.json, and finds where that file lives. Flags turns a level and a GamingPower
 * into named values with labels for the player. Plan writes those values into the parsed JSON,
 * removes managed keys the level no longer uses, and returns the new text along with
 * before-and-after rows. Carries checks whether a file already holds every value Plan would write.
 * Targets lists candidate file paths, and LauncherOf maps a path back to a launcher name. Nothing
 * here writes to disk; callers get text back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Drarimex.Core;

namespace Drarimex.Core.Games;

/// <summary>
/// Roblox, made faster by allowlisted engine settings in ClientAppSettings.json.
///
/// CSG level of detail is what makes far parts render cheap, texture quality caps
/// per-texture detail, the multisample and grass settings are what everyone turns
/// off first, and "rendering: force lowest quality level" overrides Roblox's own
/// quality switch.
/// </summary>
public static class RobloxBoost
{
    /// <summary>What may be written at all.</summary>
    public static readonly IReadOnlySet<string> Allowlist = new HashSet<string>(StringComparer.Ordinal)
    {
        "DFIntCSGLevelOfDetailSwitchingDistance", "DFIntCSGLevelOfDetailSwitchingDistanceL12",
        "DFIntCSGLevelOfDetailSwitchingDistanceL23", "DFIntCSGLevelOfDetailSwitchingDistanceL34",
        "FFlagHandleAltEnterFullscreenManually",
        "DFFlagTextureQualityOverrideEnabled", "DFIntTextureQualityOverride",
        "FIntDebugForceMSAASamples", "DFFlagDisableDPIScale",
        "FFlagDebugGraphicsPreferD3D11", "FFlagDebugSkyGray", "DFFlagDebugPauseVoxelizer",
        "DFIntDebugFRMQualityLevelOverride", "FIntFRMMaxGrassDistance", "FIntFRMMinGrassDistance",
        "FFlagDebugGraphicsPreferVulkan", "FFlagDebugGraphicsPreferOpenGL", "FIntGrassMovementReducedMotionFactor",
    };

    /// <summary>What this module is responsible for and nothing else. Keys outside
    /// this set are read and kept, not touched.</summary>
    public static readonly IReadOnlyList<string> Managed =
    [
        "DFFlagTextureQualityOverrideEnabled", "DFIntTextureQualityOverride", "FIntDebugForceMSAASamples",
        "FIntFRMMinGrassDistance", "FIntFRMMaxGrassDistance",
        "DFIntCSGLevelOfDetailSwitchingDistance", "DFIntCSGLevelOfDetailSwitchingDistanceL12",
        "DFIntCSGLevelOfDetailSwitchingDistanceL23", "DFIntCSGLevelOfDetailSwitchingDistanceL34",
        "DFIntDebugFRMQualityLevelOverride", "FFlagDebugSkyGray",
    ];

    /// <summary>
    /// Every level other than Balanced and MaxFps shows as "Optimal", including enum values that
    /// have no name.
    /// </summary>
    public static string NameOf(RobloxBoostLevel level) => level switch
    {
        RobloxBoostLevel.Balanced => "Balanced",
        RobloxBoostLevel.MaxFps => "Max FPS",
        _ => "Optimal",
    };

    /// <summary>
    /// False on a machine that already has frame rate to spare: these flags move
    /// texture detail, anti-aliasing and grass, which a mid-tier graphics card
    /// notices and a large one doesn't. True on a low tier, a weak CPU or little RAM.
    /// </summary>
    public static bool Helps(GamingPower pc) => pc.Tier <= 2 || pc.WeakCpu || (pc.RamGb is > 0 and < 8);

    /// <summary>
    /// What each level writes.
    /// </summary>
    public static IReadOnlyList<RobloxFlag> Flags(RobloxBoostLevel level, GamingPower pc)
    {
        var flags = new List<RobloxFlag>();
        // Balanced writes nothing, so Plan then removes every managed key it finds and hands those
        // settings back to Roblox.
        if (level == RobloxBoostLevel.Balanced) return flags;
        bool max = level == RobloxBoostLevel.MaxFps;
        // A RamGb of 0 counts as unknown and does not make the PC small; only a known amount under
        // 8 GB does.
        bool small = pc.Tier <= 1 || (pc.RamGb is > 0 and < 8);

        // For example, Optimal on a tier 3 PC with 16 GB gives 2 (Medium), on tier 1 it gives 1
        // (Low), and MaxFps always gives 0.
        int texture = max ? 0 : small ? 1 : 2;                  // Lowest / Low / Medium
        flags.Add(new RobloxFlag("DFFlagTextureQualityOverrideEnabled", "True", "Texture quality",
            texture == 0 ? "Lowest" : texture == 1 ? "Low" : "Medium",
            "Smaller textures fit in less graphics memory, which is where Roblox stutters as you move between areas."));
        // The row's Why starts with "Roblox's scale", which is the prefix Plan uses to keep this
        // companion key out of the change list.
        flags.Add(new RobloxFlag("DFIntTextureQualityOverride", texture.ToString(), "Texture quality level", texture.ToString(),
            "Roblox's scale runs from 0 (lowest) to 3."));

        flags.Add(new RobloxFlag("FIntDebugForceMSAASamples", "1", "Anti-aliasing", "Off",
            "Smoothing edges draws each pixel several times. Off gives those frames back; edges look a little sharper."));
        flags.Add(new RobloxFlag("FIntFRMMinGrassDistance", "0", "Grass", "Off",
            "Animated grass is drawn blade by blade around you. Without it, open maps run noticeably lighter."));
        // The Why starts with "Together", so Plan hides this row and the Grass row stands for both
        // keys.
        flags.Add(new RobloxFlag("FIntFRMMaxGrassDistance", "0", "Grass distance", "0", "Together with the one above, this turns grass off."));

        if (max)
        {
            // The empty suffix gives the base key. For "L12", lod[1] and lod[2] are '1' and '2',
            // so the label reads "Detail step 1–2". The three suffixed rows start with "Part of",
            // so Plan hides them.
            foreach (var lod in new[] { "", "L12", "L23", "L34" })
                flags.Add(new RobloxFlag("DFIntCSGLevelOfDetailSwitchingDistance" + lod, "0",
                    lod == "" ? "Detail on far parts" : $"Detail step {lod[1]}–{lod[2]}",
                    "Lowest"
                    , lod == "" ? "Unions and solid-modelled parts switch to their simplest shape straight away: far fewer triangles in busy builds." : "Part of the setting above."));
            flags.Add(new RobloxFlag("DFIntDebugFRMQualityLevelOverride", "1", "Lighting and effects", "Lowest",
                "Roblox draws lighting, shadows and effects at its lowest level, whatever Graphics Quality says. The biggest gain, and the biggest change in looks."));
            flags.Add(new RobloxFlag("FFlagDebugSkyGray", "True", "Sky", "Plain gray",
                "A flat sky instead of the experience's skybox. A small gain."));
        }
        return flags;
    }

    /// <summary>
    /// The file as it should now be, plus what about it would be noticed.
    ///
    /// Read, merged and rewritten whole: we change our own keys and leave every other
    /// key exactly as found. Only keys in the Managed set are ever removed. An empty
    /// file counts as an empty object; a file that does not parse as JSON is refused
    /// rather than rewritten.
    /// </summary>
    public static (IReadOnlyList<GameSettingChange> changes, string content) Plan(string content, RobloxBoostLevel level, GamingPower pc)
    {
        JsonObject json;
        // Blank content, or JSON whose root is not an object, becomes an empty object and is
        // replaced wholesale. Only a parse error is refused.
        try { json = string.IsNullOrWhiteSpace(content) ? new JsonObject() : JsonNode.Parse(content) as JsonObject ?? new JsonObject(); }
        catch (JsonException) { throw new FormatException("Roblox's ClientAppSettings.json is not valid JSON."); }

        var wanted = Flags(level, pc);
        var changes = new List<GameSettingChange>();
        foreach (var flag in wanted)
        {
            // The old value is read before it is overwritten. A missing key shows as "Roblox's
            // choice". A value already equal ignoring case shows as the flag's Shown text, so
            // before and after read the same.
            string? before = json[flag.Name]?.ToString();
            json[flag.Name] = flag.Value;
            // These prefixes must match the Why texts in Flags, or companion keys show up as extra
            // rows.
            if (!flag.Why.StartsWith("Part of", StringComparison.Ordinal) && !flag.Why.StartsWith("Roblox's scale", StringComparison.Ordinal) &&
                !flag.Why.StartsWith("Together", StringComparison.Ordinal))
                changes.Add(new GameSettingChange(flag.Setting, before is null ? "Roblox's choice" : Same(before, flag.Value) ? flag.Shown : before, flag.Shown, flag.Why));
        }
        // Unset the managed keys this level no longer writes.
        foreach (var name in Managed.Where(n => wanted.All(f => f.Name != n)))
        {
            // Only keys that are present count as a change worth reporting.
            if (json[name] == null) continue; // never set; leave untouched
            json.Remove(name);
            // This mirrors the prefix filter above. The texture level, grass distance and suffixed
            // CSG keys are removed silently, leaving one row per setting, named by Label.
            if (name is not ("DFIntTextureQualityOverride" or "FIntFRMMaxGrassDistance")
                && !name.StartsWith("DFIntCSGLevelOfDetailSwitchingDistanceL", StringComparison.Ordinal))
                changes.Add(new GameSettingChange(Label(name), "Set", "Roblox's choice", "Back to what Roblox chooses."));
        }
        // The whole object is serialized again with indentation, so unmanaged keys keep their
        // values but not necessarily their original formatting.
        var next = json.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        return (changes, next);
    }

    /// <summary>Is every flag our current plan writes already present here? A file
    /// we cannot read has none of them.</summary>
    public static bool Carries(string content, RobloxBoostLevel level, GamingPower pc)
    {
        // Balanced writes nothing, so any file already carries it.
        if (level == RobloxBoostLevel.Balanced) return true;
        try
        {
            // Blank text, a non-object root and a parse error all count as not carrying the plan.
            if (string.IsNullOrWhiteSpace(content) || JsonNode.Parse(content) is not JsonObject json) return false;
            return Flags(level, pc).All(f =>
            {
                var node = json[f.Name];
                // Keys the plan does not write are ignored; each planned key must be present with
                // an equal value.
                return node is not null && Same(node.ToString(), f.Value);
            });
        }
        catch (JsonException) { return false; }
    }

    /// <summary>
    /// The comparison ignores case, so a stored "true" matches the planned "True".
    /// </summary>
    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Plan only passes the names that survive its filter, and each has a label here; any other
    /// name falls back to the raw key.
    /// </summary>
    private static string Label(string name) => name switch
    {
        "DFFlagTextureQualityOverrideEnabled" => "Texture quality",
        "FIntDebugForceMSAASamples" => "Anti-aliasing",
        "FIntFRMMinGrassDistance" => "Grass",
        "DFIntCSGLevelOfDetailSwitchingDistance" => "Detail on far parts",
        "DFIntDebugFRMQualityLevelOverride" => "Lighting and effects",
        "FFlagDebugSkyGray" => "Sky",
        _ => name,
    };

    /// <summary>
    /// These are folder names looked up directly under LocalAppData.
    /// </summary>
    public static readonly string[] Launchers = ["Bloxstrap", "Fishstrap", "Voidstrap"];

    /// <summary>
    /// Where it is read from, if Roblox is installed at all.
    ///
    /// The file sits in a version folder (version-…) that changes with every Roblox
    /// update, so it is found on disk rather than remembered: the newest version
    /// folder that has the player is taken from the first Versions folder that has one.
    /// Launchers are scanned as well (they put the file under Modifications).
    /// </summary>
    public static IReadOnlyList<string> Targets(GamePlaces places, string? programFilesX86 = null)
    {
        var found = new List<string>();
        var roots = new List<string> { Path.Combine(places.LocalAppData, "Roblox", "Versions") };
        if (programFilesX86 is not null) roots.Add(Path.Combine(programFilesX86, "Roblox", "Versions"));
        foreach (string versions in roots.Where(Directory.Exists))
        {
            // Takes the newest folder by last-write time among those holding RobloxPlayerBeta.exe;
            // folders without it are skipped.
            string? latest = Directory.GetDirectories(versions)
                .Where(dir => File.Exists(Path.Combine(dir, "RobloxPlayerBeta.exe")))
                .OrderByDescending(Directory.GetLastWriteTimeUtc).FirstOrDefault();
            // The break means only the first root with a player contributes, so a LocalAppData
            // install wins over one under programFilesX86.
            if (latest is not null) { found.Add(Path.Combine(latest, "ClientSettings", "ClientAppSettings.json")); break; }
        }
        foreach (var launcher in Launchers)
        {
            var modifications = Path.Combine(places.LocalAppData, launcher, "Modifications");
            // A launcher path is added when its Modifications folder exists, whether or not the
            // json file exists there yet.
            if (Directory.Exists(modifications)) found.Add(Path.Combine(modifications, "ClientSettings", "ClientAppSettings.json"));
        }
        return found;
    }

    /// <summary>Which launcher's folder this file sits in, if any.</summary>
    public static string? LauncherOf(string file) =>
        Launchers.FirstOrDefault(l => file.Contains(Path.DirectorySeparatorChar + l + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
}
