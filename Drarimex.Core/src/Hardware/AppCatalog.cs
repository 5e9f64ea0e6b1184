/*
 * Turns three kinds of evidence into one sorted list of recognised applications. Uninstall display
 * names go through Recognise, and Merge folds in usage records and running process paths. Each
 * later scan passes through WithRunning, which refreshes the running state and last-use time.
 * Every step matches against the fixed Known table, by name pattern or by executable file name,
 * and keys results by catalogue name so an application appears at most once. MainCreativeApp then
 * picks one non-gaming entry from such a list.
 */
namespace Drarimex.Core.Hardware;

/// <summary>An application the assistant can act on, with the signals that identify it.</summary>
/// <param name="ExeNames">File names (without directory) a running process is matched against.</param>
/// <param name="NamePattern">Display-name pattern matched against uninstall entries and window titles.</param>
public sealed record KnownApp(
    string Name,
    AppCategory Category,
    string NamePattern,
    IReadOnlyList<string> ExeNames)
{
    /// <summary>
    /// Built once per entry with IgnoreCase and CultureInvariant, so matching ignores letter case
    /// without depending on the current culture; an invalid pattern throws as soon as the entry is
    /// created.
    /// </summary>
    readonly System.Text.RegularExpressions.Regex _pattern =
        new(NamePattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    public bool MatchesName(string displayName) => _pattern.IsMatch(displayName);

    /// <summary>
    /// Backslashes become forward slashes before the file name is taken, so a Windows path splits
    /// the same way on any platform. For example, C:\Program Files\Blender\blender.exe reduces to
    /// blender.exe and matches the Blender entry whatever its case. A bare file name passes through
    /// unchanged.
    /// </summary>
    public bool MatchesExe(string fileName) =>
        ExeNames.Any(e => string.Equals(
            e,
            Path.GetFileName(fileName.Replace('\\', '/')),
            StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// The single place the assistant decides what software you actually have.
/// Discovery builds on <see cref="Known"/>.
/// </summary>
public static class AppCatalog
{
    /// <summary>
    /// Returns the first Known entry whose executable list contains the file name, or null when
    /// none does, so the table's order decides any overlap; Merge and WithRunning skip paths for
    /// which this yields null.
    /// </summary>
    public static KnownApp ByExe(string fileName) =>
        Known.FirstOrDefault(k => k.MatchesExe(fileName));

    public static IReadOnlyList<InstalledApp> Recognise(IEnumerable<string> displayNames)
    {
        var found = new Dictionary<string, InstalledApp>();
        // Every display name is trimmed and tested against every entry. One name may match several
        // entries, and an entry matched by several names is added once, keyed by its catalogue
        // name; entries built here carry only name and category.
        foreach (var name in displayNames)
            foreach (var app in Known)
                if (app.MatchesName(name.Trim()) && !found.ContainsKey(app.Name))
                    found[app.Name] = new InstalledApp(app.Name, app.Category);

        return Order(found.Values);
    }

    /// <summary>
    /// One usage record for an executable; ExePath may be a bare file name or a full path, and only
    /// a full path is ever stored on the application.
    /// </summary>
    public sealed record Usage(
        string ExePath,
        DateTime? LastUsed,
        TimeSpan TimeInFront,
        int TimesOpened);

    public static IReadOnlyList<InstalledApp> Merge(
        IEnumerable<InstalledApp> installed,
        IEnumerable<string> runningExePaths,
        IEnumerable<Usage> usage)
    {
        // Keys the installed list by name; ToDictionary throws if two installed entries share a
        // name.
        var apps = installed.ToDictionary(a => a.Name);

        // Usage is folded in first, and several records for the same application add up: 2 hours
        // and 30 minutes in front become 2.5 hours. The later LastUsed wins and the first full
        // path seen is kept, and a record for an application missing from the installed list adds
        // it.
        foreach (var u in usage)
        {
            var known = ByExe(u.ExePath);
            if (known is null) continue;

            var app = apps.GetValueOrDefault(known.Name) ?? new InstalledApp(known.Name, known.Category);
            apps[known.Name] = app with
            {
                ExePath = app.ExePath ?? (IsFullPath(u.ExePath) ? u.ExePath : null),
                LastUsed = Max(app.LastUsed, u.LastUsed),
                TimeInFront = app.TimeInFront + u.TimeInFront,
                TimesOpened = app.TimesOpened + u.TimesOpened,
            };
        }

        // Running processes come second, so they set IsRunning and a full process path replaces
        // any path taken from usage.
        foreach (var path in runningExePaths)
        {
            var known = ByExe(path);
            if (known is null) continue;

            var app = apps.GetValueOrDefault(known.Name) ?? new InstalledApp(known.Name, known.Category);
            apps[known.Name] = app with { IsRunning = true, ExePath = IsFullPath(path) ? path : app.ExePath };
        }

        return Order(apps.Values);
    }

    /// <summary>
    /// Applied after every scan. <paramref name="apps"/> may carry an earlier
    /// IsRunning, so anything running now flows through here too: apps that
    /// stopped running are marked as last used now, apps running now are
    /// marked running and used now.
    /// </summary>
    public static IReadOnlyList<InstalledApp> WithRunning(
        IEnumerable<InstalledApp> apps,
        IEnumerable<string> runningExePaths,
        DateTime now)
    {
        // Maps each running catalogue name to the first path seen for it; TryAdd ignores later
        // processes of the same application.
        var running = new Dictionary<string, string>();
        foreach (var path in runningExePaths)
            if (ByExe(path) is { } known)
                running.TryAdd(known.Name, path);

        // Only transitions change an entry. Running to stopped stamps LastUsed with now, stopped
        // to running sets IsRunning and stamps now, and an unchanged state returns the entry as
        // is, so a long-running application keeps the LastUsed from when it started.
        var result = apps.Select(a =>
        {
            if (!running.ContainsKey(a.Name))
                // The last time it was running is when it was last used.
                return a.IsRunning ? a with { IsRunning = false, LastUsed = now } : a;

            // Running counts as being used right now, even if the stored
            // timestamp is old.
            return a.IsRunning ? a : a with { IsRunning = true, LastUsed = now };
        }).ToList();

        // Running applications absent from the input are appended; First cannot fail here because
        // every key came from a Known match. The path is kept only when it is a full path, and it
        // is not applied to entries already present.
        foreach (var (name, path) in running)
            if (result.All(a => a.Name != name))
            {
                var known = Known.First(x => x.Name == name);
                result.Add(new InstalledApp(known.Name, known.Category)
                {
                    IsRunning = true,
                    LastUsed = now,
                    ExePath = IsFullPath(path) ? path : null,
                });
            }

        return Order(result);
    }

    /// <summary>
    /// The application to greet and wire up: running first, then recency,
    /// then most-used — never a gaming launcher.
    /// </summary>
    public static InstalledApp? MainCreativeApp(IEnumerable<InstalledApp> apps, DateTime now)
    {
        // Gaming launchers are dropped before any ranking, so an empty or gaming-only list yields
        // null, and any other list yields an entry.
        var creative = apps.Where(a => a.Category != AppCategory.Gaming).ToList();

        // The first non-empty tier decides. Among running apps the latest LastUsed wins, with
        // missing timestamps last. Otherwise apps used under 30 days ago count, compared by
        // calendar day so a same-day tie goes to time in front; with now on day 40, day 15
        // qualifies and day 5 does not. Then comes most time in front, then the first 3D app, then
        // any app.
        return creative.Where(a => a.IsRunning)
                       .OrderByDescending(a => a.LastUsed).ThenByDescending(a => a.TimeInFront)
                       .FirstOrDefault()
            ?? creative.Where(a => a.LastUsed is { } last && now - last < TimeSpan.FromDays(30))
                       .OrderByDescending(a => a.LastUsed!.Value.Date).ThenByDescending(a => a.TimeInFront)
                       .FirstOrDefault()
                       // No recent use: fall back to time in front.
            ?? creative.Where(a => a.TimeInFront > TimeSpan.Zero)
                       .OrderByDescending(a => a.TimeInFront)
                       .FirstOrDefault()
            ?? creative.FirstOrDefault(a => a.Category == AppCategory.ThreeD)
            ?? creative.FirstOrDefault();
    }

    /// <summary>
    /// Accepts a drive-letter root such as C:\ or C:/, or a UNC path starting with two backslashes;
    /// a bare name like blender.exe or a relative path returns false.
    /// </summary>
    static bool IsFullPath(string p) =>
        p.Length > 2 && char.IsLetter(p[0]) && p[1] == ':' && (p[2] == '\\' || p[2] == '/')
        || p.StartsWith(@"\\");

    /// <summary>
    /// A missing timestamp never wins over a present one; with both null the result is null.
    /// </summary>
    static DateTime? Max(DateTime? a, DateTime? b) =>
        a is null ? b : b is null ? a : a > b ? a : b;

    /// <summary>
    /// Every public list result is ordered by category, then by name, so callers see the same order
    /// whatever order the input came in.
    /// </summary>
    static List<InstalledApp> Order(IEnumerable<InstalledApp> apps) =>
        apps.OrderBy(a => a.Category).ThenBy(a => a.Name).ToList();

    // ExeNames is what detection by running process and usage reads.
    public static readonly IReadOnlyList<KnownApp> Known =
    [
        // 3D
        new("Blender",          AppCategory.ThreeD,  @"^Blender\b",                       ["blender.exe"]),
        new("Rhino",            AppCategory.ThreeD,  @"^(Rhino|Rhinoceros)\b",            ["Rhino.exe"]),
        new("ZBrush",           AppCategory.ThreeD,  @"\bZBrush\b",                       ["ZBrush.exe"]),
        new("Maya",             AppCategory.ThreeD,  @"^Autodesk Maya\b",                 ["maya.exe"]),
        new("3ds Max",          AppCategory.ThreeD,  @"^Autodesk 3ds Max\b",              ["3dsmax.exe"]),
        new("Cinema 4D",        AppCategory.ThreeD,  @"\bCinema 4D\b",                    ["Cinema 4D.exe"]),
        new("Houdini",          AppCategory.ThreeD,  @"^Houdini\b",                       ["houdini.exe", "houdinifx.exe", "houdinicore.exe"]),
        new("Substance 3D Painter", AppCategory.ThreeD, @"Substance (3D )?Painter",       ["Adobe Substance 3D Painter.exe", "Substance Painter.exe"]),
        new("Modo",             AppCategory.ThreeD,  @"^Modo\b",                          ["modo.exe"]),
        new("SketchUp",         AppCategory.ThreeD,  @"^SketchUp\b",                      ["SketchUp.exe"]),
        new("Fusion 360",       AppCategory.ThreeD,  @"^Autodesk Fusion( 360)?\b",        ["Fusion360.exe"]),
        new("SolidWorks",       AppCategory.ThreeD,  @"^SOLIDWORKS\b",                    ["SLDWORKS.exe"]),
        new("KeyShot",          AppCategory.ThreeD,  @"^KeyShot\b",                       ["keyshot.exe"]),
        new("Marvelous Designer", AppCategory.ThreeD, @"^Marvelous Designer\b",           ["Marvelous Designer.exe", "MarvelousDesigner.exe"]),
        new("Unreal Engine",    AppCategory.ThreeD,  @"^Unreal Engine\b",                 ["UnrealEditor.exe", "UE4Editor.exe"]),
        new("Unity",            AppCategory.ThreeD,  @"^Unity\b(?! Hub)",                 ["Unity.exe"]),
        new("Roblox Studio",    AppCategory.ThreeD,  @"^Roblox Studio\b",                 ["RobloxStudioBeta.exe"]),
        new("Twinmotion",       AppCategory.ThreeD,  @"^Twinmotion\b",                    ["Twinmotion.exe"]),
        new("Lumion",           AppCategory.ThreeD,  @"^Lumion\b",                        ["Lumion.exe"]),

        // Design
        new("Photoshop",        AppCategory.Design,  @"^Adobe Photoshop\b",               ["Photoshop.exe"]),
        new("Illustrator",      AppCategory.Design,  @"^Adobe Illustrator\b",             ["Illustrator.exe"]),
        new("Affinity",         AppCategory.Design,  @"^Affinity\b",                      ["Photo.exe", "Designer.exe", "Publisher.exe"]),
        new("Figma",            AppCategory.Design,  @"^Figma\b",                         ["Figma.exe"]),

        // Video
        new("Premiere Pro",     AppCategory.Video,   @"^Adobe Premiere Pro\b",            ["Adobe Premiere Pro.exe"]),
        new("After Effects",    AppCategory.Video,   @"^Adobe After Effects\b",           ["AfterFX.exe"]),
        new("DaVinci Resolve",  AppCategory.Video,   @"^DaVinci Resolve\b",               ["Resolve.exe"]),

        // Gaming
        new("Steam",            AppCategory.Gaming,  @"^Steam$",                          ["steam.exe"]),
        new("Epic Games",       AppCategory.Gaming,  @"^Epic Games Launcher\b",           ["EpicGamesLauncher.exe"]),
        new("Battle.net",       AppCategory.Gaming,  @"^Battle\.net\b",                   ["Battle.net.exe"]),
        new("EA app",           AppCategory.Gaming,  @"^EA app\b",                        ["EADesktop.exe"]),
    ];
}
