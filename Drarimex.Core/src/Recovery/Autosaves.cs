/*
 * Finds recent recovery copies by walking a fixed table of app folders and file patterns. For each
 * source, Find has Expand turn the wildcard folder parts into real directories under the given
 * root, then lists the matching files at the top level of those directories. It keeps the files
 * that were written since the cutoff and are not empty. Results are keyed by path, ignoring case,
 * so a file matched twice appears once, and the newest forty come back as Autosave records.
 * Folders and files that cannot be read are passed over, and the scan goes on.
 */
namespace Drarimex.Core.Recovery;

/// <summary>
/// An unsaved creative file the machine is still holding.
///
/// <para>
/// A crash or a power cut can end a long session, but Rhino, ZBrush,
/// Blender, Photoshop and Illustrator write recovery copies — and on Windows
/// those copies sit in plain folders, findable with nothing clever at all.
/// </para>
///
/// <para>
/// Nothing here reads inside a file. What matters is that the file exists,
/// when it was last written, and where it is.
/// </para>
/// </summary>
public static class Autosaves
{
    // Folder, then which files in it count as a recovery copy. The folder
    // names carry app versions, so they are patterns rather than paths.
    private static IEnumerable<(string App, string? Root, string[] Dirs, string File)> Sources(RecoveryPlaces p) => new[]
    {
        // Rhino's autosave folder under the local profile…
        ("Rhino", p.LocalAppData,   new[] { "McNeel", "Rhinoceros", "*", "AutoSave" }, "*.3dm"),
        // …the same under the roaming profile…
        ("Rhino", p.RoamingAppData, new[] { "McNeel", "Rhinoceros", "*", "AutoSave" }, "*.3dm"),
        // …and autosave copies left directly in the temp folder.
        ("Rhino", p.Temp,           Array.Empty<string>(),                      "*AutoSave*.3dm"),
        // ZBrush quick saves in the shared Public documents tree.
        ("ZBrush", p.PublicDocuments, new[] { "ZBrushData*", "QuickSave" }, "*.zpr"),
        // Blender copies left in the temp folder.
        ("Blender", p.Temp,         Array.Empty<string>(), "*.blend"),
        // Photoshop's AutoRecover folders.
        ("Photoshop", p.RoamingAppData, new[] { "Adobe", "Adobe Photoshop*", "AutoRecover" }, "*.psb"),
        ("Photoshop", p.RoamingAppData, new[] { "Adobe", "Adobe Photoshop*", "AutoRecover" }, "*.psd"),
        // Illustrator's DataRecovery folders, two levels down.
        ("Illustrator", p.RoamingAppData, new[] { "Adobe", "Adobe Illustrator*", "*", "*", "DataRecovery" }, "*.ai"),
        ("Illustrator", p.RoamingAppData, new[] { "Adobe", "Adobe Illustrator*", "*", "*", "DataRecovery" }, "*"),
    };

    /// <summary>
    /// Looks for recovery copies written within <paramref name="days"/>.
    ///
    /// <para>
    /// "Nearly lost the whole day" is a mostly recent event, so an old copy of
    /// a file that was long since saved is noise, not a rescue.
    /// </para>
    /// </summary>
    public static IReadOnlyList<Autosave> Find(RecoveryPlaces places, DateTime now, int days = 14)
    {
        // With days = 14 the cutoff is exactly 14 × 24 hours before now: a copy written 15 days
        // ago is skipped and one from 13 days ago is kept.
        var cutoff = now.AddDays(-days);
        var seen = new Dictionary<string, Autosave>(StringComparer.OrdinalIgnoreCase);

        foreach (var (app, root, dirs, file) in Sources(places))
        {
            // A null or empty place turns off every source built on it.
            if (string.IsNullOrEmpty(root)) continue;

            foreach (var dir in Expand(root, dirs))
            {
                IEnumerable<string> paths;
                // ToList forces the listing inside the try, so an error raised during enumeration
                // is caught here and does not escape from the loop below. Subfolders are not
                // searched, because AnyCase does not recurse.
                try { paths = Directory.EnumerateFiles(dir, file, AnyCase).ToList(); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { continue; }

                foreach (var path in paths)
                {
                    try
                    {
                        var info = new FileInfo(path);
                        // A zero-byte copy holds nothing to reopen, so it is dropped along with
                        // copies older than the cutoff.
                        if (info.LastWriteTime < cutoff || info.Length <= 0) continue;
                        // The two Illustrator sources list the same folders, once for *.ai and
                        // once for every file, so an .ai copy turns up twice; the first match is
                        // kept.
                        if (seen.ContainsKey(path)) continue;

                        seen[path] = new Autosave(
                            App: app,
                            Path: path,
                            SavedAt: info.LastWriteTime,
                            Bytes: info.Length);
                    }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                    {
                        // It disappeared between the listing and the stat, or
                        // a single file is locked — neither is our failure.
                    }
                }
            }
        }

        // Sorting before Take(40) keeps the forty newest copies, not the first forty found.
        return seen.Values.OrderByDescending(a => a.SavedAt).Take(40).ToList();
    }

    /// <summary>
    /// Turns a root plus pattern parts into the directories to search.
    ///
    /// <para>
    /// A part without a wildcard is just joined straight on, so a whole
    /// folder such as <c>AppData\Local</c> is not enumerated for it. Only a
    /// part with a <c>*</c> in it is enumerated.
    /// </para>
    /// </summary>
    private static IEnumerable<string> Expand(string root, string[] dirs)
    {
        if (!Directory.Exists(root)) return Array.Empty<string>();

        // Each part replaces the current set of directories with their matching children. For
        // Photoshop, the roaming folder becomes its Adobe child, then every Adobe Photoshop*
        // folder inside that, then the AutoRecover folder of each one that has it. With no parts,
        // as for the temp sources, only the root is returned.
        IEnumerable<string> found = new[] { root };
        foreach (var part in dirs)
        {
            // The chain is lazy, so nothing is listed until Find enumerates the result. Each
            // lambda keeps its own part because the foreach variable is new on every pass.
            found = found.SelectMany<string, string>(dir =>
            {
                try
                {
                    return part.Contains('*')
                        ? Directory.EnumerateDirectories(dir, part, AnyCase).ToList()
                        : Directory.Exists(Path.Combine(dir, part))
                            ? new List<string> { Path.Combine(dir, part) }
                            : new List<string>();
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    // A directory that cannot be listed gives no children, so one locked branch
                    // does not end the rest of the source.
                    return Array.Empty<string>();
                }
            });
        }
        return found;
    }

    // One options instance shared for the whole scan.
    private static readonly EnumerationOptions AnyCase = new()
    {
        MatchCasing = MatchCasing.CaseInsensitive,
        IgnoreInaccessible = true,
    };
}

/// <summary>One recovery copy found on the machine, newest first when listed.</summary>
/// <param name="App">Which creative app it belongs to.</param>
/// <param name="Path">Where it is.</param>
/// <param name="SavedAt">When it was last written.</param>
/// <param name="Bytes">How big the copy is.</param>
public sealed record Autosave(string App, string Path, DateTime SavedAt, long Bytes)
{
    /// <summary>The bare file name — what a designer reads, not the full path.</summary>
    public string Name => System.IO.Path.GetFileName(Path);
}
