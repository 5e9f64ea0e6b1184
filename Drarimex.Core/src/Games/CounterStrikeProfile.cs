/*
 * Rewrites Counter-Strike 2's video settings file to one of Valve's presets. `FindFile` picks the
 * newest `cs2_video.txt` among the Steam accounts. `PresetFor` turns the machine's power tier and
 * processor weakness into a preset index from 0 to 3. `Plan` parses the file and checks that it is
 * the right kind. It then walks the `Settings` table, moving each setting present in the file to
 * that index's column and recording its old and new readable values. The rewritten text is
 * returned inside a `GamePlan`; nothing is written to disk here.
 */
using Drarimex.Core.Hardware;

namespace Drarimex.Core.Games;

/// <summary>
/// Counter-Strike 2's own video settings, as written to <c>cs2_video.txt</c>
/// in the Steam account's folder. Each graded setting is moved to the value
/// Valve's preset for this machine gives it.
/// </summary>
public sealed class CounterStrikeProfile : IGameProfile
{
    public string Id => "cs2";
    public string Name => "Counter-Strike 2";

    public string Note => "Uses Valve's own quality presets for this PC. Resolution, display mode and Boost Player Contrast are left as they are. Counter-Strike 2 must be closed.";

    public IReadOnlyList<string> ExeNames { get; } = ["cs2.exe"];

    /// <summary>Valve's preset names, from the lowest to the highest.</summary>
    public static readonly string[] PresetNames = ["Low", "Medium", "High", "Very High"];

    /// <summary>
    /// Returns null when the Steam folder is unknown or has no `userdata` folder, and also when no
    /// account has the file.
    /// </summary>
    public string? FindFile(GamePlaces places)
    {
        if (places.Steam is null) { return null; }
        var users = Path.Combine(places.Steam, "userdata");
        if (!Directory.Exists(users)) { return null; }

        // One file per Steam account; the most recently written one wins.
        return Directory.GetDirectories(users)
            .Select(u => Path.Combine(u, "730", "local", "cfg", "cs2_video.txt"))
            .Where(File.Exists)
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .FirstOrDefault();
    }

    /// <summary>
    /// Turns "0" to "3" into the preset names, so "2" reads "High". Any other text, such as "4" or
    /// "-1", is shown unchanged.
    /// </summary>
    private static string Level(string v) => int.TryParse(v, out int i) && i is >= 0 and <= 3 ? PresetNames[i] : v;

    // --- Graded settings ---------------------------------------------------
    // Key, name shown to the user, the value for each preset from Low to
    // Very High, and how a value reads.
    private static readonly (string Key, string Name, string[] Best, Func<string, string> Show)[] Settings =
    [
        ("setting.videocfg_shadow_quality", "Shadow Quality", ["0", "1", "2", "3"], Level),
        ("setting.videocfg_dynamic_shadows", "Dynamic Shadows", ["0", "1", "1", "1"], v => v == "1" ? "All" : "Sun only"),
        ("setting.videocfg_texture_detail", "Model / Texture Detail", ["0", "1", "2", "2"], v => v switch { "0" => "Low", "1" => "Medium", "2" => "High", _ => v }),
        ("setting.r_texturefilteringquality", "Texture Filtering", ["0", "1", "3", "5"],
            v => v switch { "0" => "Bilinear", "1" => "Trilinear", "2" => "2x anisotropic", "3" => "4x anisotropic", "4" => "8x anisotropic", "5" => "16x anisotropic", _ => v }),
        ("setting.shaderquality", "Shader Detail", ["0", "0", "1", "1"], v => v == "1" ? "High" : "Low"),
        ("setting.videocfg_particle_detail", "Particle Detail", ["0", "1", "2", "3"], Level),
        ("setting.videocfg_ao_detail", "Ambient Occlusion", ["0", "0", "2", "3"], v => v switch { "0" => "Disabled", "1" => "Low", "2" => "Medium", "3" => "High", _ => v }),
        ("setting.videocfg_parallax_detail", "Parallax Occlusion", ["0", "0", "1", "1"], v => v == "1" ? "High" : "Low"),
        ("setting.videocfg_hdr_detail", "High Dynamic Range", ["3", "3", "-1", "-1"], v => v == "-1" ? "Quality" : "Performance"),
        ("setting.videocfg_fsr_detail", "FidelityFX Super Resolution", ["3", "2", "0", "0"], v => v == "0" ? "Disabled" : "On (level " + v + ")"),
        ("setting.msaa_samples", "Multisampling Anti-Aliasing", ["0", "2", "4", "8"], v => v == "0" ? "None" : v + "x MSAA"),
    ];

    /// <summary>
    /// The preset this machine lands on: one step up for each power tier
    /// above the first, one step down for a weak processor.
    /// </summary>
    public static int PresetFor(GamingPower pc)
    {
        // Tier 4 and above map to Very High, 3 to High and 2 to Medium. Tier 1, zero or anything
        // lower maps to Low.
        int preset = pc.Tier switch
        {
            >= 4 => 3,
            3 => 2,
            2 => 1,
            _ => 0,
        };
        // A weak processor drops one step, and the clamp keeps the result in range. Tier 1 with a
        // weak processor gives -1, clamped to 0; tier 5 with one gives 2.
        if (pc.WeakCpu) { preset--; }
        return Math.Clamp(preset, 0, 3);
    }

    public GamePlan Plan(string file, string content, GamingPower pc)
    {
        var s = TextSettings.Valve(content);
        // The shadow quality key serves as the marker of a CS2 video file. Without it the method
        // throws, and no plan is made.
        if (s.Get("setting.videocfg_shadow_quality") is null)
        {
            throw new FormatException("This does not look like Counter-Strike 2's video settings.");
        }

        var want = PresetFor(pc);

        // The same reason text is attached to every change. Only the Very High wording names the
        // graphics card.
        string reason = want == 3
            ? $"Valve's Very High preset. Your {pc.GpuName} still runs well past your {pc.RefreshHz} Hz screen with it."
            : $"Valve's {PresetNames[want]} preset, which keeps a {pc.TierName.ToLowerInvariant()} PC well above your screen's {pc.RefreshHz} Hz in fights.";

        var changes = new List<GameSettingChange>();
        foreach (var (key, name, ranked, show) in Settings)
        {
            // A setting missing from the file is skipped entirely: it is not added, and no change
            // is listed for it.
            if (s.Get(key) is not { } now)
            {
                continue;
            }
            // A change is listed even when the current value already matches the target, for
            // example "2" to "2" shows High → High.
            changes.Add(new GameSettingChange(name, show(now), show(ranked[want]), reason));
            s.Set(key, ranked[want]);
        }

        // `s.Content` carries the text with every `Set` applied, in the order of the `Settings`
        // table.
        return new GamePlan(Id, file, changes, s.Content);
    }
}
