/*
 * Estimates and deletes files older than each cleanup category's minimum age, and never follows
 * links while walking. Each root goes through Expand, which turns a star segment into every
 * matching subfolder, and then through Folders, which throws on any path IsProtected flags and
 * drops missing or linked ones. Files walks each folder and yields only old files, so
 * EstimateAsync counts exactly what CleanAsync would remove at that moment. After its deletes,
 * CleanAsync prunes emptied subfolders but keeps each category folder.
 */
using System.IO;

namespace Drarimex.Core.Cleanup;

/// <summary>Removes old files, and the empty folders they leave inside a category. The category's own folders stay put, because programs expect to find them.</summary>
public sealed class FileCleaner : ICleaner
{
    /// <summary>
    /// Windows, System and Program Files are listed too, so IsProtected also refuses any folder
    /// that holds them, such as their parent folders.
    /// </summary>
    private static readonly Environment.SpecialFolder[] PersonalFolders =
    [
        Environment.SpecialFolder.UserProfile, Environment.SpecialFolder.MyDocuments,
        Environment.SpecialFolder.Desktop, Environment.SpecialFolder.MyPictures,
        Environment.SpecialFolder.MyVideos, Environment.SpecialFolder.MyMusic,
        Environment.SpecialFolder.Windows, Environment.SpecialFolder.System,
        Environment.SpecialFolder.ProgramFiles,
    ];

    private readonly IReadOnlyList<CleanupCategory> _categories;
    /// <summary>
    /// Clock for the age cutoff; it is compared with LastWriteTimeUtc, so a supplied clock must
    /// return UTC time.
    /// </summary>
    private readonly Func<DateTime> _now;

    public FileCleaner(IReadOnlyList<CleanupCategory> categories, Func<DateTime>? now = null)
    {
        _categories = categories;
        _now = now ?? (() => DateTime.UtcNow);
    }

    /// <summary>
    /// Categories whose roots resolve to no existing folder are left out of the result; a protected
    /// root throws InvalidOperationException out of the task.
    /// </summary>
    public Task<IReadOnlyList<CleanupEstimate>> EstimateAsync(CancellationToken ct = default) => Task.Run(() =>
    {
        var result = new List<CleanupEstimate>();

        foreach (var category in _categories)
        {
            var folders = Folders(category).ToList();
            if (folders.Count == 0) continue;

            long size = 0;
            int files = 0;
            foreach (var folder in folders)
                foreach (var file in Files(folder, category, ct))
                {
                    size += file.Length;
                    files++;
                }

            result.Add(new CleanupEstimate(category, folders, size, files));
        }

        return (IReadOnlyList<CleanupEstimate>)result;
    }, ct);

    /// <summary>
    /// Ids that match no category are ignored, and every matched category's name is reported even
    /// if nothing was deleted. Cancellation throws, and files already deleted stay deleted.
    /// </summary>
    public Task<CleanupResult> CleanAsync(IReadOnlyCollection<string> categoryIds, CancellationToken ct = default) => Task.Run(() =>
    {
        long freed = 0;
        int deleted = 0, skipped = 0;
        var names = new List<string>();

        foreach (var category in _categories.Where(c => categoryIds.Contains(c.Id)))
        {
            names.Add(category.Name);

            foreach (var folder in Folders(category))
            {
                // Snapshot first, so one pass deletes what was old when it began.
                foreach (var file in Files(folder, category, ct).ToList())
                {
                    ct.ThrowIfCancellationRequested();
                    try
                    {
                        // Size is read first but added only after Delete succeeds, so a skipped
                        // file never counts towards freed; the read-only flag is cleared because
                        // deleting a read-only file fails.
                        var size = file.Length;
                        if (file.Attributes.HasFlag(FileAttributes.ReadOnly))
                            file.Attributes = FileAttributes.Normal;
                        file.Delete();
                        freed += size;
                        deleted++;
                    }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                    {
                        skipped++; // in use, or belongs to someone else
                    }
                }

                // Runs after every file in this folder has been tried, so subfolders emptied by
                // this pass are removed in the same call.
                RemoveEmptyFolders(new DirectoryInfo(folder), isRoot: true);
            }
        }

        return new CleanupResult(freed, deleted, skipped, names);
    }, ct);

    /// <summary>
    /// Protection is checked before existence, so a bad root aborts the whole call even when that
    /// folder is missing.
    /// </summary>
    private static IEnumerable<string> Folders(CleanupCategory category)
    {
        foreach (var root in category.Roots)
            foreach (var folder in Expand(root))
            {
                // Belt and braces: the predefined list already avoids these,
                // but a bad entry must still fail safe.
                if (IsProtected(folder))
                    throw new InvalidOperationException($"Refusing to clean '{folder}': it holds personal files.");

                if (!Directory.Exists(folder) || IsLink(new DirectoryInfo(folder))) continue;
                yield return Path.GetFullPath(folder);
            }
    }

    /// <summary>Turns a "\*\" inside a root, or a "\*" at its end, into each subfolder found there.</summary>
    private static IEnumerable<string> Expand(string pattern)
    {
        var full = Path.GetFullPath(pattern);

        // Each package's own cache, whatever the package is called.
        var star = full.IndexOf(Path.DirectorySeparatorChar + "*" + Path.DirectorySeparatorChar,
                                StringComparison.Ordinal);
        // For a trailing \*, star points at the separator before the star, so rest below comes out
        // empty and each child folder is itself a result.
        if (star < 0 && full.EndsWith(Path.DirectorySeparatorChar + "*", StringComparison.Ordinal))
            star = full.Length - 2;

        if (star < 0) { yield return full; yield break; }

        // Example: for C:\Cache\*\Temp, star is the index of \*\, parent is C:\Cache and rest is
        // Temp, so each C:\Cache\<child>\Temp is expanded in turn.
        var parent = full[..star];
        var rest   = full.Length > star + 2 ? full[(star + 3)..] : "";
        if (!Directory.Exists(parent)) yield break;

        foreach (var child in new DirectoryInfo(parent).EnumerateDirectories())
        {
            if (IsLink(child)) continue;
            // Recursing on the rebuilt path resolves any further star in rest, so several star
            // segments each expand.
            foreach (var nested in Expand(rest.Length == 0 ? child.FullName : Path.Combine(child.FullName, rest)))
                yield return nested;
        }
    }

    /// <summary>Files only, and only old ones — recent work is out of reach.</summary>
    private IEnumerable<FileInfo> Files(string folder, CleanupCategory category, CancellationToken ct)
    {
        // Example: with a MinimumAge of 7 days, a file last written 3 days ago is later than the
        // cutoff and skipped, while one written 10 days ago is yielded.
        var cutoff  = _now() - category.MinimumAge;
        var pending = new Stack<DirectoryInfo>();
        pending.Push(new DirectoryInfo(folder));

        while (pending.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var dir = pending.Pop();

            IEnumerable<FileSystemInfo> items;
            // An unreadable folder is skipped along with everything below it, and nothing is
            // reported.
            try { items = dir.GetFileSystemInfos(); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { continue; }

            foreach (var item in items)
            {
                // Links are neither followed nor yielded, so a walk stays inside the folder and
                // link files themselves are never deleted.
                if (IsLink(item)) continue;

                if (item is DirectoryInfo sub) { pending.Push(sub); continue; }
                if (item is not FileInfo file) continue;

                if (file.LastWriteTimeUtc > cutoff) continue; // too recent to touch

                yield return file;
            }
        }
    }

    /// <summary>Tidies up the now-empty folders inside the category, never the one we were asked about.</summary>
    private static void RemoveEmptyFolders(DirectoryInfo dir, bool isRoot)
    {
        // Children are pruned first, so a chain of nested empty folders collapses bottom-up in one
        // call; an error stops only the folder where it happened.
        try
        {
            foreach (var child in dir.EnumerateDirectories())
                if (!IsLink(child)) RemoveEmptyFolders(child, isRoot: false);

            if (!isRoot && !dir.EnumerateFileSystemInfos().Any()) dir.Delete();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static bool IsLink(FileSystemInfo info) =>
        info.Attributes.HasFlag(FileAttributes.ReparsePoint) || info.LinkTarget is not null;

    /// <summary>The last word: no route can delete a personal folder.</summary>
    public static bool IsProtected(string folder)
    {
        var full = Normalise(folder);

        // Drive roots are refused, with both sides normalised before comparing.
        if (full == Normalise(Path.GetPathRoot(full) ?? "")) return true; // a drive root

        foreach (var special in PersonalFolders)
        {
            var known = Environment.GetFolderPath(special);
            // A folder the system doesn't define comes back empty and is not checked.
            if (known.Length == 0) continue;
            var knownFull = Normalise(known);

            // Never a listed folder, nor anything that holds one...
            if (string.Equals(full, knownFull, StringComparison.OrdinalIgnoreCase) || knownFull.StartsWith(full + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return true;

            // ...and never anything inside a personal folder. The broad ones are the
            // exception: the folders these speed-ups target — AppData and its
            // subfolders — sit inside the profile folder and must be possible to clean.
            if (special is not (Environment.SpecialFolder.UserProfile
                        or Environment.SpecialFolder.ProgramFiles
                        or Environment.SpecialFolder.Windows
                        or Environment.SpecialFolder.System)
                && full.StartsWith(knownFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        // Downloads is built from the profile path rather than a special folder; it and everything
        // under it are refused.
        var downloads = Normalise(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"));
        return string.Equals(full, downloads, StringComparison.OrdinalIgnoreCase) || full.StartsWith(downloads + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Empty input returns empty without calling GetFullPath, which throws on an empty string;
    /// trailing separators are trimmed so C:\Temp\ and C:\Temp compare equal.
    /// </summary>
    private static string Normalise(string path) =>
        path.Length == 0 ? "" : Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
}
