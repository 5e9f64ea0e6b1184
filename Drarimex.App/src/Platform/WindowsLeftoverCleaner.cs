/*
 * Finds creative leftovers on this PC through CreativeLeftovers.Find, over this user's folders and
 * the project folders, which are read again on every call. Removal sends each chosen file to the
 * Recycle Bin with the shell's silent file operation; the Unreal cache is deleted outright. An item
 * that is locked, refused or already gone is counted as skipped and the rest carry on.
 */
using System.Runtime.InteropServices;
using Drarimex.Core.Cleanup;

namespace Drarimex.App.Platform;

/// <summary>What Rhino, ZBrush, Blender and Unreal left on this PC, and their removal.</summary>
internal sealed class WindowsLeftoverCleaner(Func<IReadOnlyList<string>> projectFolders) : ILeftoverCleaner
{
    /// <summary>
    /// The shell's file operation block. The default packing matches the 64-bit layout the shell
    /// reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct FileOperation
    {
        public IntPtr Window;
        public uint Function;
        public string From;
        public string? To;
        public ushort Flags;
        [MarshalAs(UnmanagedType.Bool)] public bool Aborted;
        public IntPtr NameMappings;
        public string? ProgressTitle;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref FileOperation operation);

    private const uint Delete = 0x0003;
    private const ushort Silent = 0x0004;
    private const ushort NoConfirmation = 0x0010;
    private const ushort AllowUndo = 0x0040;
    private const ushort NoErrorUi = 0x0400;
    // Still asks before a file too large for the Recycle Bin would be deleted for good.
    private const ushort WantNukeWarning = 0x4000;

    /// <summary>The walk reads the disk, so it runs on the thread pool; cancelling stops it between files.</summary>
    public Task<IReadOnlyList<Leftover>> FindAsync(CancellationToken ct = default) => Task.Run(() =>
    {
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var places = new LeftoverPlaces(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            Path.GetTempPath(),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments),
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            projectFolders(),
            // Blender's default output "/tmp/" lands at the root of the Windows drive.
            Path.Combine(Path.GetPathRoot(windows) is { Length: > 0 } root ? root : @"C:\", "tmp"));
        return CreativeLeftovers.Find(places, ct);
    }, ct);

    public Task<LeftoverResult> RemoveAsync(IReadOnlyList<Leftover> chosen, CancellationToken ct = default) => Task.Run(() =>
    {
        int removed = 0, skipped = 0;
        long bytes = 0;
        foreach (var leftover in chosen)
        {
            ct.ThrowIfCancellationRequested();
            // Bytes count only once the item has really gone.
            if (leftover.IsFolder ? Directory.Exists(leftover.Path) : File.Exists(leftover.Path))
            {
                if (leftover.Kind.Permanent ? DeleteOutright(leftover) : Recycle(leftover.Path))
                {
                    removed++;
                    bytes += leftover.Bytes;
                    continue;
                }
            }
            skipped++;
        }
        return new LeftoverResult(removed, bytes, skipped);
    }, ct);

    /// <summary>The Unreal cache: too large for the Recycle Bin, and Unreal rebuilds it.</summary>
    private static bool DeleteOutright(Leftover leftover)
    {
        try
        {
            if (leftover.IsFolder) Directory.Delete(leftover.Path, recursive: true);
            else File.Delete(leftover.Path);
            return true;
        }
        // A locked file stops the delete part-way; what went stays gone.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>Sends one file to the Recycle Bin without dialogs; false when Windows refused it.</summary>
    private static bool Recycle(string path)
    {
        // The source list ends with an extra null, which the marshaller's own terminator completes.
        var operation = new FileOperation
        {
            Function = Delete,
            From = path + "\0",
            Flags = Silent | NoConfirmation | AllowUndo | NoErrorUi | WantNukeWarning,
        };
        return SHFileOperation(ref operation) == 0 && !operation.Aborted;
    }
}
