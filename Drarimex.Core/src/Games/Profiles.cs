/*
 * Plans settings changes for Minecraft Java's options.txt and Roblox's GlobalBasicSettings XML
 * from a GamingPower reading of the PC. Each profile's FindFile locates the file under the
 * GamePlaces folders, then Plan parses the given text and picks values from the machine's tier,
 * CPU, RAM, target frame rate and refresh rate. It returns a GamePlan holding one
 * GameSettingChange per edited setting plus the rewritten file text. Nothing here writes to disk;
 * the plan only carries the new content.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Drarimex.Core.Games;

/// <summary>
/// Base folders that each profile's FindFile combines with its game's own path.
/// </summary>
public sealed record GamePlaces(string LocalAppData, string RoamingAppData, string Documents,
    string? Steam = null);

public sealed class MinecraftProfile : IGameProfile
{
    public string Id => "minecraft";
    public string Name => "Minecraft";
    public IReadOnlyList<string> ExeNames { get; } = new[] { "javaw.exe" };

    public string Note => "Java Edition, from any launcher that uses the usual .minecraft folder " +
        "(the official one, Lunar Client and others). Changes Render and Simulation Distance, " +
        "Graphics, Smooth Lighting and Max Framerate in Minecraft's own options, the same as its " +
        "menu. Minecraft must be closed.";

    /// <summary>
    /// Returns null when options.txt is absent, so a missing game is reported as no file rather
    /// than as an error.
    /// </summary>
    public string? FindFile(GamePlaces places)
    {
        var path = Path.Combine(places.RoamingAppData, ".minecraft", "options.txt");
        return File.Exists(path) ? path : null;
    }

    /// <summary>
    /// Display names indexed by the numeric graphicsMode value 0 to 2 that older files store.
    /// </summary>
    private static readonly string[] Modes = { "Fast", "Fancy", "Fabulous!" };

    // Java Minecraft builds the world on the processor: render distance is what the machine can
    // feed every few ticks without the game stalling. Simulation distance is what grows crops and
    // keeps mobs walking far away, which costs the CPU for nothing you can see beyond a few chunks.
    public static (int Render, int Simulate) DistanceFor(GamingPower pc)
    {
        // Starts from the tier, takes two chunks off both distances for a weak CPU and two off
        // render distance under 8 GB of RAM, then applies floors of 4 and 5. For example, tier 3
        // with a weak CPU and 6 GB gives (12,10), then (10,8), then (8,8); tier 0 with both
        // penalties gives (4,3), raised to (4,5).
        var (render, simulate) = pc.Tier switch
        {
            5 => (16, 12),
            4 => (14, 10),
            3 => (12, 10),
            2 => (10, 8),
            1 => (8, 6),
            _ => (6, 5),
        };
        if (pc.WeakCpu) { render -= 2; simulate -= 2; }
        // A RamGb of 0 or less skips this penalty, so an unknown amount of memory costs nothing.
        if (pc.RamGb > 0 && pc.RamGb < 8) render -= 2;
        return (Math.Max(render, 4), Math.Max(simulate, 5));
    }

    public GamePlan Plan(string file, string content, GamingPower pc)
    {
        var s = TextSettings.Colon(content);
        // renderDistance is required only as a sign that this is the right file; every other key
        // is optional.
        if (s.Get("renderDistance") is null)
            throw new FormatException("This does not look like Minecraft's options file.");
        var changes = new List<GameSettingChange>();

        // Records the change before writing it and formats old and new values through the same
        // show function. A key missing from the file is skipped silently, so only lines already
        // present are ever rewritten.
        void Change(string key, string label, string value, Func<string, string> show, string why)
        {
            var old = s.Get(key);
            if (old is null) return;
            changes.Add(new GameSettingChange(label, show(old), show(value), why));
            s.Set(key, value);
        }

        var (render, simulate) = DistanceFor(pc);
        Change("renderDistance", "Render Distance", render.ToString(), v => v + " chunks",
            pc.WeakCpu
                ? "How far you see. Java Minecraft builds the world on the processor, and yours " +
                  "has few threads, so a little shorter keeps it smooth."
                : "How far you see. A " + pc.TierName.ToLowerInvariant() +
                  " PC draws this far without stutter as you fly or sprint into new land.");
        Change("simulationDistance", "Simulation Distance", simulate.ToString(), v => v + " chunks",
            "How far crops grow and mobs move. It costs the processor every tick, and more than " +
            "this is rarely noticed.");

        // Tier 4 and up picks Fabulous!, tiers 1 to 3 pick Fancy, and anything lower picks Fast;
        // the same index drives both graphicsMode and fancyGraphics.
        var modeIndex = pc.Tier >= 4 ? 2 : pc.Tier >= 1 ? 1 : 0;
        // 1.16 and earlier store a number, 1.17 and later a quoted word ("fast" / "fancy" /
        // "fabulous"). Writing the wrong kind makes Minecraft reject that line on every launch.
        if (s.Get("graphicsMode") is { } mode)
        {
            // The format of the existing value decides the format written, so an old numeric line
            // stays numeric.
            bool numeric = int.TryParse(mode, out _);
            Change("graphicsMode", "Graphics",
                numeric ? modeIndex.ToString() : new[] { "\"fast\"", "\"fancy\"", "\"fabulous\"" }[modeIndex],
                Show,
                modeIndex == 2
                    ? "Fabulous! draws water, glass and clouds correctly behind each other. " +
                      "Your graphics card has room for it."
                    : modeIndex == 1
                        ? "Fancy leaves and clouds; Fabulous! would cost more than it shows on " +
                          "this PC."
                        : "Fast keeps frames up on this graphics chip.");
        }

        // Minecraft 1.16 and earlier kept graphics detail in its own on/off line.
        if (s.Get("fancyGraphics") is not null)
            Change("fancyGraphics", "Graphics", modeIndex >= 1 ? "true" : "false",
                v => v == "true" ? "Fancy" : "Fast",
                modeIndex >= 1
                    ? "Fancy leaves, clouds and shadows. Your graphics card has room for it."
                    : "Fast keeps frames up on this graphics chip.");

        if (s.Get("ao") is { } ao)
        {
            var smooth = pc.Tier >= 1;
            // 1.16 and earlier store a number; 1.17 and later a boolean.
            var value = bool.TryParse(ao, out _) ? (smooth ? "true" : "false") : (smooth ? "2" : "0");
            Change("ao", "Smooth Lighting", value,
                v => (v == "true" || v == "2" || v == "1") ? "On" : "Off",
                smooth
                    ? "Soft shading in corners and under blocks. Almost free on a graphics card."
                    : "Off to save frames on built-in graphics.");
        }

        // Rounds the target up to the next multiple of ten, then clamps it to 30 through 250. For
        // example, 144 becomes 153 / 10 * 10 = 150, 60 stays 60, and 0 becomes 30.
        var cap = Math.Clamp((pc.TargetFps + 9) / 10 * 10, 30, 250);
        Change("maxFps", "Max Framerate", cap.ToString(System.Globalization.CultureInfo.InvariantCulture),
            v => v == "260" ? "Unlimited" : v + " fps",
            $"Just above your {pc.RefreshHz} Hz screen: frames past that are never shown, and the " +
            "processor is free for chunks instead.");

        // Maps a graphics value in either format to its menu name; anything unrecognised is shown
        // unquoted as it stands.
        string Show(string v)
        {
            if (int.TryParse(v, out var i) && i is >= 0 and <= 2) return Modes[i];
            return v.Trim('"') switch { "fast" => "Fast", "fancy" => "Fancy", "fabulous" => "Fabulous!", var x => x };
        }

        return new GamePlan(Id, file, changes, s.Content);
    }
}

// Roblox's GlobalBasicSettings_###.xml: SavedQualityLevel and the framerate cap.
public sealed class RobloxProfile : IGameProfile
{
    public string Id => "roblox";
    public string Name => "Roblox";
    public IReadOnlyList<string> ExeNames { get; } = new[] { "RobloxPlayerBeta.exe" };

    public string Note => "Graphics Quality and Maximum Frame Rate are Roblox's own settings, the " +
        "same as its menu. Balanced and Max FPS add Fast Flags from Roblox's allowlist (in " +
        "ClientAppSettings.json, which Roblox reads at every start); Roblox can change that list " +
        "at any time, and a flag it drops is simply ignored. Roblox must be closed.";

    public string? FindFile(GamePlaces places)
    {
        var dir = Path.Combine(places.LocalAppData, "Roblox");
        if (!Directory.Exists(dir)) return null;
        // Picks the file with the highest number after the last underscore, and a name whose
        // suffix is not a number counts as 0. An empty folder returns null.
        return Directory.GetFiles(dir, "GlobalBasicSettings_*.xml")
            .OrderByDescending(f =>
                int.TryParse(Path.GetFileNameWithoutExtension(f).Split('_').Last(), out var n) ? n : 0)
            .FirstOrDefault();
    }

    public static int QualityFor(GamingPower pc, RobloxBoostLevel boost = RobloxBoostLevel.Optimal)
    {
        // For example, tier 2 with a weak CPU and 6 GB gives 8 - 2 - 1 = 5, and Balanced lowers
        // that to 3. MaxFps always yields 1 whatever the hardware, and the clamp keeps every
        // result within 1 to 10.
        int q = pc.Tier switch { >= 3 => 10, 2 => 8, 1 => 6, _ => 4 };
        if (pc.WeakCpu) q -= 2;
        if (pc.RamGb > 0 && pc.RamGb < 8) q -= 1;
        q = boost switch
        {
            RobloxBoostLevel.Balanced => q - 2,
            RobloxBoostLevel.MaxFps => 1,
            _ => q,
        };
        return Math.Clamp(q, 1, 10);
    }

    public GamePlan Plan(string file, string content, GamingPower pc) =>
        PlanFor(file, content, pc, Level);

    /// <summary>
    /// Calls the delegate on every read, so each plan uses the level chosen at that moment; without
    /// a delegate the level is Optimal.
    /// </summary>
    public RobloxBoostLevel Level => level?.Invoke() ?? RobloxBoostLevel.Optimal;
    public RobloxProfile(Func<RobloxBoostLevel>? level = null)
    {
        this.level = level;
    }

    private readonly Func<RobloxBoostLevel>? level;

    public GamePlan PlanFor(string file, string content, GamingPower pc, RobloxBoostLevel boost)
    {
        // PreserveWhitespace, together with DisableFormatting when the root is written back, keeps
        // the file's original layout apart from the edited values.
        var doc = XDocument.Parse(content, LoadOptions.PreserveWhitespace);
        var props = doc.Descendants("Properties").FirstOrDefault()
            ?? throw new FormatException("This does not look like Roblox's settings file.");
        var changes = new List<GameSettingChange>();

        int quality = QualityFor(pc, boost);
        var qNode = PropertyNode("token", "SavedQualityLevel");
        var old = qNode.Value.Trim();
        // A stored 0 is shown as Automatic. A newly added node also holds 0, so a file without
        // this property reports Automatic as its old value.
        changes.Add(new GameSettingChange("Graphics Quality", old == "0" ? "Automatic" : old,
            quality.ToString(),
            boost == RobloxBoostLevel.MaxFps
                ? "The lowest level: the shortest view distance and no shadows, for the most frames."
                : boost == RobloxBoostLevel.Balanced
                ? $"Two levels under the best this PC holds ({QualityFor(pc, RobloxBoostLevel.Optimal)}): lighter scenes, for when that still stutters."
                : quality == 10
                ? "Your " + pc.GpuName + " has room to spare in Roblox: the highest level, with " +
                  "full view distance and shadows."
                : "The level a " + pc.TierName.ToLowerInvariant() + " PC holds smoothly. Automatic " +
                  "lowers it whenever frames dip, which blurs busy scenes."));
        qNode.Value = quality.ToString();

        // 60 is Roblox's own default.
        int cap = Math.Clamp(pc.TargetFps, 60, 240);
        // TargetFps is clamped to 60 through 240, so 144 stays 144, 30 becomes 60 and 300 becomes
        // 240.
        var capNode = PropertyNode("int", "FramerateCap");
        var oldCap = capNode.Value.Trim();
        changes.Add(new GameSettingChange("Maximum Frame Rate",
            oldCap is "" or "-1" or "0" ? "Default (60)" : oldCap, cap.ToString(),
            pc.RefreshHz > 60
                ? $"Matches your {pc.RefreshHz} Hz screen. Roblox stops at 60 unless told otherwise; more than {pc.RefreshHz} would never be shown."
                : "Your screen shows 60 frames a second, so 60 it is."));
        capNode.Value = cap.ToString();

        // Root.ToString leaves out the XML declaration, so it is written back in front of the root
        // by hand.
        var decl = doc.Declaration is null ? "" : doc.Declaration.ToString() + Environment.NewLine;
        return new GamePlan(Id, file, changes, decl + doc.Root!.ToString(SaveOptions.DisableFormatting));

        // Finds a child of Properties by its name attribute. If none exists, it appends a new
        // element of the given kind holding 0, so the later edits always have a node to set.
        XElement PropertyNode(string kind, string name)
        {
            var node = props.Elements().FirstOrDefault(e => (string?)e.Attribute("name") == name);
            if (node is not null) return node;
            node = new XElement(kind, new XAttribute("name", name), "0");
            props.Add(node);
            return node;
        }
    }
}

/// <summary>
/// One allowlisted Fast Flag Roblox may read from ClientAppSettings.json.
/// </summary>
public sealed record RobloxFlag(string Name, string Value, string Setting, string Shown, string Why);
