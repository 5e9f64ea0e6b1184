/*
 * Classifies a running process as a game in two tiers: a fixed table of standalone executables
 * plus Java Minecraft launcher folders is decisive; otherwise the path must lie under a known
 * store library folder, and the exe name must pass a substring blocklist and be absent from
 * AppCatalog. IsFullScreenGame is a looser check for a large foreground window that excludes a
 * fixed set of browsers, players and chat apps, catalogued apps and anything under a Windows
 * folder. NameOf reuses the same tables to label the game and falls back to the exe name.
 */
using Drarimex.Core.Hardware;

namespace Drarimex.Core.WorkModes;

/// <summary>
/// When the foreground window is a game -> switch to performance. Two levels of certainty, like AppCatalog:
///   - standalone engines/launchers (Roblox, League, Valorant...) -> confident;
///   - "someone else's" games launched from a store folder (Steam, Epic,
///     GOG Galaxy, EA, Xbox, Riot, Ubisoft) -> an exe in that folder that is not a game
///     (something vs_redist, crash, setup) hits the blocklist NotGames.
/// </summary>
public static class GameDetector
{
    public static bool IsGame(RunningProcess p)
    {
        // Minecraft (the Java one) — detected by its launcher folder in the path.
        if (Standalone.ContainsKey(p.ExeName) || IsMinecraftJava(p)) return true;
        // Slashes are normalized and the path lowercased because the Libraries entries are
        // lowercase with backslashes; a process with no known path can only be a game through the
        // standalone or Minecraft checks above.
        var path = p.Path?.Replace('/', '\\').ToLowerInvariant();
        if (path is null || !Libraries.Any(path.Contains)) return false;
        var exe = p.ExeName.ToLowerInvariant();
        // Blocklist entries match as substrings, so "unins" also rejects "unins000.exe" and
        // "launcher" rejects any exe containing that word, even inside a library folder.
        return !NotGames.Any(exe.Contains) && AppCatalog.ByExe(exe) is null;
    }

    public static bool IsFullScreenGame(RunningProcess p)
        => !NotFullScreenGames.Contains(p.ExeName) && AppCatalog.ByExe(p.ExeName) is null
        && !(p.Path ?? "").Replace('/', '\\').Contains(@"\Windows\", StringComparison.OrdinalIgnoreCase);

    public static bool IsMinecraftJava(RunningProcess p)
        => (p.ExeName.Equals("javaw.exe", StringComparison.OrdinalIgnoreCase) || p.ExeName.Equals("java.exe", StringComparison.OrdinalIgnoreCase))
           && p.Path is not null && MinecraftJavaFolders.Any(f => p.Path.Replace('/', '\\').Contains(f, StringComparison.OrdinalIgnoreCase));

    // The game's name: a standalone title, or the folder after the store folder
    // ("...\Steam\steamapps\Common\Counter-Strike 2\cs2.exe" -> "Counter-Strike 2").
    public static string NameOf(RunningProcess p)
    {
        if (Standalone.TryGetValue(p.ExeName, out var fixedName)) return fixedName;
        if (IsMinecraftJava(p)) return "Minecraft";
        var path = (p.Path ?? "").Replace('/', '\\');
        var lower = path.ToLowerInvariant();
        foreach (var lib in Libraries)
        {
            var i = lower.IndexOf(lib, StringComparison.Ordinal);
            if (i < 0) continue;
            // Indexes found in the lowercased copy are applied to the original path, so the
            // returned folder name keeps its casing.
            var rest = path[(i + lib.Length)..];
            var j = rest.IndexOf('\\');
            // The exe must sit at least one folder below the library: an exe directly inside it,
            // e.g. "...\Epic Games\x.exe", gives j = -1, and the next library or the exe-name
            // fallback is tried.
            if (j > 0) return rest[..j];
        }
        // For example, "game.exe" outside any library yields "game".
        return Path.GetFileNameWithoutExtension(p.ExeName);
    }

    // Tricky and off the list: a hint is in the path and a blocklisted substring is in the name.
    private static readonly string[] Libraries =
    [
        @"\steamapps\common\", @"\epic games\", @"\gog galaxy\games\", @"\ea games\", @"\xboxgames\", @"\riot games\", @"\ubisoft game launcher\games\"
    ];

    /// <summary>
    /// These are compared against the lowercased exe name, so entries must stay lowercase.
    /// </summary>
    private static readonly string[] NotGames =
        ["launcher", "crash", "redist", "setup", "installer", "unins", "helper", "report", "easyanticheat", "battleye", "updater", "vc_redist", "dxsetup"];

    /// <summary>
    /// Keys are matched case-insensitively, and the value is the display name that NameOf returns.
    /// </summary>
    private static readonly Dictionary<string, string> Standalone = new(StringComparer.OrdinalIgnoreCase)
    {
        ["RobloxPlayerBeta.exe"] = "Roblox",
        ["Minecraft.Windows.exe"] = "Minecraft",
        ["Overwatch.exe"] = "Overwatch 2",
        ["Diablo IV.exe"] = "Diablo IV",
        ["Diablo III64.exe"] = "Diablo III",
        ["cod.exe"] = "Call of Duty",
        ["Wow.exe"] = "World of Warcraft",
        ["Hearthstone.exe"] = "Hearthstone",
        ["StarCraft II.exe"] = "StarCraft II",
        ["League of Legends.exe"] = "League of Legends",
        ["VALORANT-Win64-Shipping.exe"] = "Valorant",
        ["GTA5.exe"] = "Grand Theft Auto V",
        ["GTA5_Enhanced.exe"] = "Grand Theft Auto V",
        ["RDR2.exe"] = "Red Dead Redemption 2",
        ["FortniteClient-Win64-Shipping.exe"] = "Fortnite",
        ["GenshinImpact.exe"] = "Genshin Impact",
        ["osu!.exe"] = "osu!",
        ["RocketLeague.exe"] = "Rocket League",
        ["r5apex.exe"] = "Apex Legends",
        ["cs2.exe"] = "Counter-Strike 2",
        ["dota2.exe"] = "Dota 2",
    };

    // The foreground window is not a game, though the window is large
    // (play in the browser, chats, the taskbar).
    private static readonly HashSet<string> NotFullScreenGames = new(StringComparer.OrdinalIgnoreCase)
    {
        "explorer.exe", "Drarimex.exe",
        "chrome.exe", "msedge.exe", "firefox.exe", "opera.exe", "brave.exe", "vivaldi.exe",
        "vlc.exe", "mpc-hc64.exe", "mpc-be64.exe", "PotPlayerMini64.exe", "Video.UI.exe", "Microsoft.Media.Player.exe",
        "POWERPNT.EXE", "Teams.exe", "ms-teams.exe", "Zoom.exe", "obs64.exe",
        "ApplicationFrameHost.exe", "LockApp.exe", "ScreenClippingHost.exe", "SnippingTool.exe",
        "Netflix.exe", "Spotify.exe", "Discord.exe"
    };

    // Paths of the common Minecraft (Java) launchers, in the lowercase form, with the folder separator on (.Replace('/', '\\')).
    private static readonly string[] MinecraftJavaFolders =
    [
        @"\.minecraft\", @"\minecraft launcher\", @"\minecraft\runtime\",   // official launcher
        @"\.lunarclient\", @"\badlion client\", @"\.badlion\", @"\.feather\", @"\feather launcher\", // Lunar, Badlion, Feather
        @"\prismlauncher\", @"\multimc\", @"\curseforge\minecraft\", @"\modrinthapp\", @"\com.modrinth.theseus\",  // Prism/MultiMC/CurseForge/Modrinth
        @"\.tlauncher\", @"\atlauncher\", @"\gdlauncher", @"\salwyrr", @"\labymod"        // The rest
    ];
}
