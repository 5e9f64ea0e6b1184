/*
 * Finds sets of identical files under the given roots and checks them again before removal. Find
 * walks each root once and buckets files by exact length. It splits each bucket by a SHA-256 of
 * the first 64 KB and, for larger files, by a SHA-256 of the whole file, so only files of matching
 * length are ever read. SafeToRemove compares against the size and write time that Find recorded,
 * so it needs a set that Find returned.
 */
namespace Drarimex.Core.Storage;

using System.IO.Enumeration;
using System.Security.Cryptography;

// Files are grouped by size, then by a hash of their first 64 KB, then by a hash of the
// whole file. Cloud placeholders and junctions are skipped, so nothing gets downloaded
// and nothing is counted twice.
public static class DuplicateFinder
{
    public const long DefaultMinimum = 1L << 20;                     // A megabyte.
    const int Head = 64 << 10;
    const FileAttributes RecallOnOpen = (FileAttributes)0x40000;
    const FileAttributes RecallOnDataAccess = (FileAttributes)0x400000;
    const FileAttributes CloudOnly = FileAttributes.Offline | RecallOnOpen | RecallOnDataAccess;

    public static IReadOnlyList<DuplicateSet> Find(IEnumerable<string> roots,
        IEnumerable<string>? skip = null, long minimum = DefaultMinimum,
        Action<string>? progress = null, CancellationToken ct = default)
    {
        // Skip folders are normalised the same way as roots, so "D:\Temp\" and "d:\temp" both
        // match D:\TEMP in Inside.
        var skipped = (skip ?? []).Select(Full).ToList();
        // The key is the exact length in bytes; only files of one length can be copies, so each
        // bucket is a list of candidates for hashing.
        var bySize = new Dictionary<long, List<(string Path, DateTime Modified)>>();
        var counted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long looked = 0;

        var walk = new EnumerationOptions
        {
            IgnoreInaccessible = true,
            RecurseSubdirectories = true,
            AttributesToSkip = CloudOnly | FileAttributes.ReparsePoint
        };

        foreach (var root in roots.Where(Directory.Exists).Select(Full).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (Inside(root, skipped)) continue;

            var found = new FileSystemEnumerable<(string Path, long Size, DateTime Modified)>(root,
                static (ref FileSystemEntry e) => (e.ToFullPath(), e.Length, e.LastWriteTimeUtc.UtcDateTime), walk)
            {
                // Files below minimum never enter a bucket; folders are never included, but they
                // are still entered unless they lie in a skipped folder.
                ShouldIncludePredicate = (ref FileSystemEntry e) => !e.IsDirectory && e.Length >= minimum,
                ShouldRecursePredicate = (ref FileSystemEntry e) => !Inside(e.ToFullPath(), skipped)
            };

            foreach (var (path, size, modified) in found)
            {
                ct.ThrowIfCancellationRequested();
                if (!counted.Add(path) || Inside(path, skipped)) continue;          // Found twice through roots that overlap.

                if (!bySize.TryGetValue(size, out var bucket)) bySize[size] = bucket = [];
                bucket.Add((path, modified));

                if (++looked % 500 == 0) progress?.Invoke($"{looked:N0} files looked at");
            }
        }

        var sets = new List<DuplicateSet>();
        // A bucket of one has no possible copy and is never hashed; the largest sizes are compared
        // first.
        var groups = bySize.Where(static g => g.Value.Count > 1).OrderByDescending(static g => g.Key).ToList();
        int done = 0;

        foreach (var (size, bucket) in groups)
        {
            ct.ThrowIfCancellationRequested();
            progress?.Invoke($"Comparing {++done:N0} of {groups.Count:N0} possible matches");

            foreach (var byHead in GroupBy(bucket, f => Hash(f.Path, Head, ct)))
            {
                // When the size fits in the head read, the head hash already covers the whole
                // file, so a second pass is not needed; two 40 KB files that match on the head
                // form a set as they are.
                var sameFile = size <= Head ? [byHead] : GroupBy(byHead, f => Hash(f.Path, long.MaxValue, ct));
                // Each group is sorted by oldest write time first, and that decides which path
                // DuplicateSet.Name reports.
                foreach (var same in sameFile)
                    sets.Add(new(size, [.. same.OrderBy(static f => f.Modified).Select(static f => new DuplicateFile(f.Path, f.Modified))]));
            }
        }

        // Three 10 MB copies (20 MB wasted) rank above two 15 MB copies (15 MB wasted).
        return sets.OrderByDescending(static s => s.Wasted).ToList();
    }

    static List<List<(string Path, DateTime Modified)>> GroupBy(List<(string Path, DateTime Modified)> files,
        Func<(string Path, DateTime Modified), string?> key)
    {
        var byKey = new Dictionary<string, List<(string Path, DateTime Modified)>>();
        foreach (var f in files)
        {
            var h = key(f);
            if (h is null) continue;                                         // Couldn't be read, or went away since the walk.
            if (!byKey.TryGetValue(h, out var bucket)) byKey[h] = bucket = [];
            bucket.Add(f);
        }
        // Groups of one are dropped, so a file whose hash matched nothing leaves the run here.
        return byKey.Values.Where(static g => g.Count > 1).ToList();
    }

    // Read from the start, up to limit bytes; a file that can't be opened gives no hash.
    static string? Hash(string path, long limit, CancellationToken ct)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete,
                Head, FileOptions.SequentialScan);
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

            var buffer = new byte[Head];
            long remaining = limit;
            int read;
            // limit is Head for the quick pass and long.MaxValue for the full pass; each read is
            // capped by what remains, so the quick pass never reads more than 64 KB.
            while (remaining > 0 && (read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining))) > 0)
            {
                ct.ThrowIfCancellationRequested();
                sha.AppendData(buffer, 0, read);
                remaining -= read;
            }
            return Convert.ToHexString(sha.GetHashAndReset());
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    static string Full(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

    /// <summary>
    /// Matches the folder itself or a path under it; adding the separator keeps D:\Temp from
    /// matching D:\Temp2.
    /// </summary>
    static bool Inside(string path, List<string> folders) =>
        folders.Any(f => path.Equals(f, StringComparison.OrdinalIgnoreCase) ||
                         path.StartsWith(f + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));

    // On the drive by the time the user says yes, not when the results were gathered.
    public static bool SafeToRemove(DuplicateSet set, DuplicateFile file) =>
        Still(set, file) && set.Files.Any(f => f != file && Still(set, f));

    static bool Still(DuplicateSet set, DuplicateFile f)
    {
        var info = new FileInfo(f.Path);
        // A file that is missing, resized or written to since Find fails this check.
        return info.Exists && info.Length == set.Size && info.LastWriteTimeUtc == f.Modified;
    }
}
