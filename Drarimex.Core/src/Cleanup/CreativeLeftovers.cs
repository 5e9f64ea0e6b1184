/*
 * Looks for files that Rhino, ZBrush, Blender and Unreal Engine leave behind in the folders given
 * by LeftoverPlaces, and returns each as a Leftover tagged with one of the seven kinds. Find makes
 * one pass per kind of place, matching names or extensions, and collects everything into a single
 * dictionary keyed by path. Every walk goes through Files, which skips links, system files and
 * unreadable folders, and checks for cancellation at each file.
 */
namespace Drarimex.Core.Cleanup;

/// <summary>One class of file left behind by a creative app, so a finding always
/// carries its app, a plain explanation, and whether it can be restored.</summary>
public sealed record LeftoverKind(string Id, string App, string Title, string Note, bool Permanent);

/// <summary>
/// IsFolder is true only for Unreal caches, whose Bytes is the summed size of the files inside. For
/// a file, Bytes is its length and Modified is its local last-write time.
/// </summary>
public sealed record Leftover(LeftoverKind Kind, string Path, bool IsFolder, long Bytes, DateTime Modified);

/// <summary>Everything a run looks at, passed in rather than read from the
/// environment, so the detection is a pure function of its input and testable.</summary>
public sealed record LeftoverPlaces(string LocalAppData, string Temp, string PublicDocuments,
    string Documents, IReadOnlyList<string> ProjectFolders, string? BlenderOutput);

public static class CreativeLeftovers
{
    public static readonly LeftoverKind RhinoBackup = new(
        "rhino-backup", "Rhino", "Rhino backups (.3dmbak)",
        "Rhino writes one beside a file each time it is saved over. Keep any you may still want.", false);
    public static readonly LeftoverKind RhinoAutosave = new(
        "rhino-autosave", "Rhino", "Rhino autosaves",
        "Rhino's crash-recovery copies. Close Rhino first; files in use are skipped.", false);
    public static readonly LeftoverKind ZBrushQuickSave = new(
        "zbrush-quicksave", "ZBrush", "ZBrush QuickSaves",
        "ZBrush's own timed saves. It reuses a few slots, but old ones can grow large.", false);
    public static readonly LeftoverKind BlenderBackup = new(
        "blender-backup", "Blender", "Blender backups (.blend1, .blend2…)",
        "Blender keeps the previous version beside a file each time it is saved.", false);
    public static readonly LeftoverKind BlenderAutosave = new(
        "blender-autosave", "Blender", "Blender autosaves",
        "Crash-recovery files in the temporary folder, including quit.blend from the last session.", false);
    public static readonly LeftoverKind BlenderRenders = new(
        "blender-renders", "Blender", @"Blender's default render folder (C:\tmp)",
        "Where Blender writes renders when no output folder is set. These may be renders you want: check first.", false);
    public static readonly LeftoverKind UnrealCache = new(
        "unreal-ddc", "Unreal Engine", "Unreal Engine shared cache (DerivedDataCache)",
        "Shaders and assets Unreal rebuilds when it needs them; the next project open is slower. Deleted outright, as it is often too large for the Recycle Bin.", Permanent: true);

    /// <summary>
    /// Find sorts its results in this order, so moving an entry moves that kind's group in the
    /// output.
    /// </summary>
    public static readonly IReadOnlyList<LeftoverKind> Kinds = new[]
    {
        RhinoBackup, RhinoAutosave, ZBrushQuickSave, BlenderBackup, BlenderAutosave, BlenderRenders, UnrealCache,
    };

    private static readonly string[] RenderExtensions = [".png", ".exr", ".jpg", ".jpeg", ".tif", ".tiff", ".bmp", ".mp4", ".avi", ".mkv", ".mov"];

    /// <summary>Finds every leftover across the common places. Cancellable, since
    /// users' drives are large and someone will start this then change their mind.</summary>
    public static IReadOnlyList<Leftover> Find(LeftoverPlaces at, CancellationToken ct = default)
    {
        // Keyed by full path with case ignored and filled with TryAdd, so a file reached by two
        // passes keeps the kind from the first pass that matched it.
        var found = new Dictionary<string, Leftover>(StringComparer.OrdinalIgnoreCase);

        void Add(LeftoverKind kind, FileInfo f) =>
            found.TryAdd(f.FullName, new Leftover(kind, f.FullName, false, f.Length, f.LastWriteTime));

        // Documents is added to the project folders and all of them are walked recursively. Files
        // drops repeated roots, so listing Documents as a project folder as well still walks it
        // once.
        foreach (var f in Files(at.ProjectFolders.Append(at.Documents), recurse: true, ct))
        {
            string ext = f.Extension.ToLowerInvariant();
            if (ext == ".3dmbak") Add(RhinoBackup, f);
            else if (IsBlenderBackup(ext)) Add(BlenderBackup, f);
        }

        // Blender autosaves land in the temp folder, not beside the project.
        foreach (var f in Files(new[] { at.Temp }, recurse: false, ct))
        {
            string name = f.Name.ToLowerInvariant();
            // Only the top level of the temp folder is read. A Rhino autosave needs both the .3dm
            // ending and "autosave" in its name, while Blender's quit.blend matches by its exact
            // name.
            if (name.EndsWith(".3dm") && name.Contains("autosave")) Add(RhinoAutosave, f);
            else if (name.EndsWith(".blend") && (name.Contains("autosave") || name == "quit.blend"))
                Add(BlenderAutosave, f);
        }
        // Rhino autosaves are also sought at any depth under McNeel, with the same name test done
        // without regard to case.
        foreach (var f in Files(new[] { Path.Combine(at.LocalAppData, "McNeel") }, recurse: true, ct))
            if (f.Name.EndsWith(".3dm", StringComparison.OrdinalIgnoreCase) && f.Name.Contains("autosave", StringComparison.OrdinalIgnoreCase))
                Add(RhinoAutosave, f);

        // One per ZBrushData folder, whatever its version, as a fixed version
        // number would miss the next release.
        foreach (string docs in new[] { at.PublicDocuments, at.Documents })
            foreach (string data in SafeDirs(docs, "ZBrushData*"))
                foreach (var f in Files(new[] { Path.Combine(data, "QuickSave") }, recurse: false, ct))
                    if (f.Extension.Equals(".zpr", StringComparison.OrdinalIgnoreCase)) Add(ZBrushQuickSave, f);

        // Renders only where we know where Blender puts them by default.
        if (at.BlenderOutput is { } tmp)
            foreach (var f in Files(new[] { tmp }, recurse: false, ct))
                if (RenderExtensions.Contains(f.Extension.ToLowerInvariant())) Add(BlenderRenders, f);

        // Counted by contents, so an empty cache folder is not offered.
        foreach (string dir in SafeDirs(Path.Combine(at.LocalAppData, "UnrealEngine"), "*")
                                       .Select(d => Path.Combine(d, "DerivedDataCache")))
        {
            if (!Directory.Exists(dir) || IsLink(dir)) continue;
            long bytes = Files(new[] { dir }, recurse: true, ct).Sum(f => f.Length);
            // A cache with zero bytes is not offered. The folder itself becomes the single
            // finding, dated by the folder's own write time.
            if (bytes > 0) found.TryAdd(dir, new Leftover(UnrealCache, dir, true, bytes, Directory.GetLastWriteTime(dir)));
        }

        // Groups results by each kind's position in Kinds, so every Rhino backup comes before any
        // Blender backup, and puts the largest first within a group.
        return found.Values.OrderBy(l => Kinds.ToList().IndexOf(l.Kind)).ThenByDescending(l => l.Bytes).ToList();
    }

    /// <summary>
    /// Accepts .blend followed by a number from 1 to 32: ".blend1" and ".blend32" match, while
    /// ".blend" is too short, ".blend33" is out of range and ".blendx" does not parse.
    /// </summary>
    private static bool IsBlenderBackup(string ext) =>
        ext.StartsWith(".blend") && ext.Length > 6 && int.TryParse(ext[6..], out int n) && n is >= 1 and <= 32;

    private static IEnumerable<string> SafeDirs(string parent, string pattern)
    {
        // Returns matching subfolders that are not links. A missing parent, or a listing that
        // fails on I/O or access, gives an empty result.
        try { return Directory.Exists(parent) ? Directory.GetDirectories(parent, pattern).Where(d => !IsLink(d)).ToList() : new List<string>(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return Array.Empty<string>(); }
    }

    // IgnoreInaccessible stops one protected subfolder from abandoning
    // the rest of the walk; links are not followed, as a link back up the tree
    // would recurse until the stack runs out.
    private static IEnumerable<FileInfo> Files(IEnumerable<string> roots, bool recurse, CancellationToken ct)
    {
        // Reparse points are skipped as entries, so linked subfolders are never entered, and the
        // walk goes no deeper than eight levels below a root.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = recurse, IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint,
            MaxRecursionDepth = 8,
        };
        foreach (string root in roots.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root) || IsLink(root)) continue;
            IEnumerable<FileInfo> files;
            try { files = new DirectoryInfo(root).EnumerateFiles("*", options); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
            // The enumerator is driven by hand because C# forbids yield return inside a try block
            // that has a catch clause, so only MoveNext sits in the try.
            using var it = files.GetEnumerator();
            while (true)
            {
                // Checked before each file, so a cancelled scan throws OperationCanceledException
                // at the caller's next step through the results.
                ct.ThrowIfCancellationRequested();
                // An error partway through ends that root's walk, keeps what it has already
                // yielded, and moves on to the next root.
                try { if (!it.MoveNext()) break; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { break; }
                yield return it.Current;
            }
        }
    }

    // A link is not where the space is, and following one can lead outside
    // the folder being swept.
    private static bool IsLink(string path)
    {
        try
        {
            // A folder counts as a link if it reports a link target or carries the reparse-point
            // attribute.
            return new DirectoryInfo(path).LinkTarget is not null || File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint);
        }
        // Skipped on a doubt, as the destination of a link that cannot be read
        // may be somewhere Drarimex must not delete into.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return true; }
    }
}
