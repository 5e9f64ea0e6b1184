/*
 * Builds the fixed list of cleanup categories from three base folders the caller supplies, so the
 * same list can be produced for any set of profile paths. ForCurrentUser fills those folders in
 * from the running process's environment. Each category's roots are absolute paths composed by
 * small local helper functions. The browser roots carry a * segment in place of the profile folder
 * name.
 */
namespace Drarimex.Core.Cleanup;

/// <summary>
/// What the cleaner is prepared to clear. Every location is either under the
/// signed-in user's own profile or a folder the OS makes any user responsible
/// for, so nothing here needs elevation and nothing here touches another
/// user's files.
///
/// The browser caches are the ones that need care. Each of them holds the web
/// pages you have visited, the images they showed and the scripts they ran.
/// They hold no passwords, no history and no signed-in sessions, and the
/// browsers rebuild them the moment a page is opened again; what costs is one
/// extra download on the next visit.
/// </summary>
public static class CleanupCatalog
{
    /// <param name="localAppData">
    /// The signed-in user's %LOCALAPPDATA%. The browsers keep their data under
    /// here, not under the roaming profile.
    /// </param>
    /// <param name="roamingAppData">The user's %APPDATA%.</param>
    /// <param name="temp">A folder the user may write to.</param>
    public static IReadOnlyList<CleanupCategory> ForWindows(string localAppData, string roamingAppData, string temp)
    {
        // A new list is built on every call, and the categories reach the caller in this order;
        // the local functions declared below may be called here because C# lets a local function
        // be used before its declaration.
        return
        [
            new()
            {
                // Temp is the only category given a MinimumAge, of one day; every other category
                // keeps the default of zero, so any file under its roots qualifies whatever its
                // age.
                Id = "temp",
                Name = "Temporary files",
                Description = "Files apps left in the Windows temporary folder. Only files older than a day, so nothing in use right now.",
                MinimumAge = TimeSpan.FromDays(1),
                Roots = [temp],
            },

            new()
            {
                Id = "browser",
                Name = "Browser caches",
                Description = "Copies of web pages and images that Chrome, Edge, Brave and Firefox download again when needed.",
                Note = "Sign-ins, history and bookmarks are kept. Close the browser for a full clean.",
                Roots =
                [
                    // Chrome, Edge and Brave keep one profile per folder; the wildcard
                    // covers the default profile and every additional one.
                    .. ChromiumCaches(["Google", "Chrome", "User Data"]),
                    .. ChromiumCaches(["Microsoft", "Edge", "User Data"]),
                    .. ChromiumCaches(["BraveSoftware", "Brave-Browser", "User Data"]),
                    Under("Mozilla", "Firefox", "Profiles", "*", "cache2"),
                ],
            },

            new()
            {
                Id = "crash",
                Name = "Crash reports",
                Description = "Reports and memory dumps written when an app or Windows component crashed.",
                Roots =
                [
                    Under("CrashDumps"),
                    Under("Microsoft", "Windows", "WER", "ReportArchive"),
                    Under("Microsoft", "Windows", "WER", "ReportQueue"),
                ],
            },

            new()
            {
                Id = "adobe-media-cache",
                Name = "Adobe media cache",
                Description = "Audio and preview files Premiere Pro and After Effects build from your footage. Often several gigabytes.",
                Note = "Rebuilt when a project next opens, which takes a moment. Your footage and projects are not touched.",
                Roots =
                [
                    Roaming("Adobe", "Common", "Media Cache Files"),
                    Roaming("Adobe", "Common", "Media Cache"),
                ],
            },

            new()
            {
                Id = "shader",
                Name = "Graphics shader caches",
                Description = "Shaders your graphics driver compiled for games and 3D apps.",
                Note = "Games rebuild these on first launch and may stutter briefly. Worth clearing after a driver update.",
                SelectedByDefault = false,
                Roots =
                [
                    Under("D3DSCache"),
                    Under("NVIDIA", "DXCache"),
                    Under("NVIDIA", "GLCache"),
                    Under("AMD", "DxCache"),
                    Under("AMD", "DxcCache"),
                    Under("AMD", "VkCache"),
                    Under("Intel", "ShaderCache"),
                ],
            },
        ];

        // Under joins the local app-data folder with the given parts, so Under("NVIDIA",
        // "DXCache") yields localAppData\NVIDIA\DXCache; Path.Combine discards everything before a
        // rooted part, so the parts must stay relative.
        string Under(params string[] parts) =>
            Path.Combine([localAppData, .. parts]);

        // Roaming does the same from %APPDATA% and is used only for the two Adobe media cache
        // folders.
        string Roaming(params string[] parts) =>
            Path.Combine([roamingAppData, .. parts]);

        // Yields three roots per browser, each with * in place of the profile folder: for Chrome,
        // localAppData\Google\Chrome\User Data\*\Cache\Cache_Data, then the Code Cache and
        // GPUCache siblings. Three browsers give nine roots and Firefox adds one, so the browser
        // category holds ten roots. Path.Combine keeps the * as a literal character and does not
        // expand it.
        IEnumerable<string> ChromiumCaches(string[] userData) =>
        [
            Path.Combine([localAppData, .. userData, "*", "Cache", "Cache_Data"]),
            Path.Combine([localAppData, .. userData, "*", "Code Cache"]),
            Path.Combine([localAppData, .. userData, "*", "GPUCache"]),
        ];
    }

    /// <summary>
    /// GetTempPath honours the TMP and TEMP environment variables, so the temp root follows
    /// whatever the user's environment sets.
    /// </summary>
    public static IReadOnlyList<CleanupCategory> ForCurrentUser() => ForWindows(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        Path.GetTempPath());
}
