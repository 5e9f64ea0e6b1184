/*
 * Builds a size tree of a folder and decides which folders may be recycled. Walk lists one folder
 * at a time and adds each file to that folder's totals. It then adds each finished subfolder's
 * totals to its parent, so every folder's Bytes and Files cover its whole subtree. CanRecycle
 * works on paths alone and never touches the tree.
 */
namespace Drarimex.Core.Storage;

using System.IO.Enumeration;

// One file or folder in the map. A folder's Bytes and Files count everything under it,
// whether or not each file is kept as a child.
public sealed class StorageNode(string name, string path, bool isFolder)
{
    public string Name { get; } = name;
    public string Path { get; } = path;
    public bool IsFolder { get; } = isFolder;
    public long Bytes { get; set; }
    public long Files { get; set; }
    public StorageNode? Parent { get; set; }
    public List<StorageNode> Children { get; } = [];

    // Takes this node out of the tree and takes its size out of every folder above it.
    public void Remove()
    {
        // Walks every ancestor, not just the parent; removing a 2 GB folder takes 2 GB off each
        // folder up to the root.
        for (var p = Parent; p is not null; p = p.Parent)
        {
            p.Bytes -= Bytes;
            p.Files -= Files;
        }

        Parent?.Children.Remove(this);
    }
}

// Every folder is kept, but only the largest files in each one, so the tree stays small.
public static class StorageMap
{
    public const int FilesKeptPerFolder = 12;

    public static StorageNode Scan(string root, Action<long>? progress = null, CancellationToken ct = default)
    {
        var node = new StorageNode(root, root, isFolder: true);
        long seen = 0;
        Walk(node, ref seen, progress, ct);
        return node;
    }

    // The enumeration itself gives the name, the size and whether an entry is a folder,
    // with no FileSystemInfo needed per entry.
    static void Walk(StorageNode folder, ref long seen, Action<long>? progress, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        var files = new List<StorageNode>();
        var folders = new List<StorageNode>();

        try
        {
            var entries = new FileSystemEnumerable<(string Name, string Path, bool IsFolder, long Bytes)>(
                folder.Path,
                static (ref FileSystemEntry e) => (e.FileName.ToString(), e.ToFullPath(),
                    e.IsDirectory, e.IsDirectory ? 0 : e.Length),
                Options);

            foreach (var (name, path, isFolder, bytes) in entries)
            {
                if (isFolder)
                {
                    // Subfolders are only recorded here and are walked after this listing ends, so
                    // at most one listing is open at a time.
                    folders.Add(new StorageNode(name, path, isFolder: true) { Parent = folder });
                    continue;
                }

                // Every file adds to the totals, including files later left out of Children.
                folder.Bytes += bytes;
                folder.Files++;
                files.Add(new StorageNode(name, path, isFolder: false) { Bytes = bytes, Files = 1, Parent = folder });

                if (++seen % 5_000 == 0) progress?.Invoke(seen);
            }
        }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException) { }

        // A folder that fails to list keeps what was gathered before the failure, and the
        // subfolders it recorded are still walked.
        foreach (var sub in folders)
        {
            Walk(sub, ref seen, progress, ct);
            folder.Bytes += sub.Bytes;
            folder.Files += sub.Files;
            folder.Children.Add(sub);
        }

        // Only the 12 largest files become children; with 30 files, 18 count toward Bytes but are
        // not shown.
        folder.Children.AddRange(files.OrderByDescending(static f => f.Bytes).Take(FilesKeptPerFolder));
        // Folders and files are then sorted together by size, largest first.
        folder.Children.Sort((a, b) => b.Bytes.CompareTo(a.Bytes));
    }

    // Never a drive root, a protected folder, anything inside one, or a folder that holds one.
    public static bool CanRecycle(string path, string windowsFolder, IEnumerable<string> protectedFolders)
    {
        var full = Path.GetFullPath(path).TrimEnd('\\', '/');
        // A drive root is refused: "C:\" trims to "C:", and its root also trims to "C:".
        if (Path.GetPathRoot(full)?.TrimEnd('\\', '/') == full) return false;

        foreach (var protect in protectedFolders.Append(windowsFolder).Where(static p => !string.IsNullOrEmpty(p)))
        {
            var guarded = Path.GetFullPath(protect).TrimEnd('\\', '/');
            // Refuses the same folder, a folder inside a protected one, and a folder that holds
            // one, such as C:\Users when C:\Users\Public is protected.
            if (full.Equals(guarded, StringComparison.OrdinalIgnoreCase) ||
                full.StartsWith(guarded + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                guarded.StartsWith(full + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return false;
        }
        return true;
    }

    // Junctions and other reparse points are left unread, so nothing is counted twice
    // or walked in a loop.
    static readonly EnumerationOptions Options = new()
    {
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.ReparsePoint,
        RecurseSubdirectories = false,
    };
}
