/*
 * Reads the running assembly's own attributes and embedded notes once, when the type first
 * initializes, and turns them into the version, build date and release text shown to the user.
 * VersionText and VersionShort are worked out again on each read from BuildDate and Version. A
 * missing attribute or resource gives zeros, null or an empty string rather than an exception.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Drarimex.App;

// What the app reports about itself, so the About box and the updater do not each
// hard-code a number they will forget to change.
//
// The display version comes from the assembly's InformationalVersion, and the build
// date from an AssemblyMetadata entry named "BuildDate" that the build writes.
public static class AppInfo
{
    public static string FullVersion { get; } =
        Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? "0.0.0";

    /// <summary>
    /// Version.Build is -1 when the assembly version has only two parts, so Math.Max turns, say,
    /// 1.4 into 1.4.0; the revision part is always dropped.
    /// </summary>
    public static Version Version { get; } =
        Assembly.GetExecutingAssembly().GetName().Version is { } v
            ? new Version(v.Major, v.Minor, Math.Max(v.Build, 0))
            : new Version(0, 0, 0);

    // When this exact build was built, as the build wrote it. Null where there is nothing
    // written, rather than a guess.
    public static DateTime? BuildDate { get; } = ReadBuildDate();

    private static DateTime? ReadBuildDate()
    {
        var s = Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "BuildDate")?.Value;
        // The match is exact, so a stamp that carries a time of day or uses another layout reads
        // as null, not a partial date.
        return s is not null && DateTime.TryParseExact(s, "yyyy-MM-dd",
                   CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;
    }

    /// <summary>
    /// The month name follows the current culture's formatting, while the fallback shows only the
    /// build number from Version.
    /// </summary>
    public static string VersionText
        => BuildDate is { } d ? $"Updated {d:d MMMM yyyy}" : $"Release {Version.Build}";

    // The build's own notes, read from a resource file in the project. Editing a
    // .txt is how you change what it says; a const in .cs no longer is, because
    // Visual Studio does not reload a project file after a .cs edit made outside it.
    public static string WhatsNew { get; } = ReadWhatsNew();

    private static string ReadWhatsNew()
    {
        try
        {
            // The name must match the embedded resource's manifest name exactly; a mismatch
            // returns a null stream and so an empty note.
            using var stream = typeof(AppInfo).Assembly.GetManifestResourceStream("Drarimex.App.WhatsNew.txt");
            return stream is null ? "" : new StreamReader(stream).ReadToEnd().Trim();
        }
        catch (IOException)
        {
            // An unreadable resource shows as an empty note, where a crash here would be
            // on the main path too.
            return "";
        }
    }

    // A short date: the date this version was built, from the same build stamp as
    // VersionText. Without a stamp it falls back to the release number.
    public static string VersionShort
        => BuildDate is { } d ? $"Updated {d:d MMM}" : $"Release {Version.Build}";
}
