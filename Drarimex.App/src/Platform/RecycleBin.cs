/*
 * Empties and measures the shell recycle bin across all drives with no dialog, progress window or
 * sound. A demo implementation keeps a byte count in memory that drops to zero once emptied.
 */
using System.Runtime.InteropServices;

namespace Drarimex.App.Platform;

/// <summary>Windows' Recycle Bin, without showing its own prompt.</summary>
internal sealed class WindowsRecycleBin : IRecycleBin
{
    /// <summary>
    /// Size is filled with the marshalled size of this struct before the query, and Pack = 8 keeps
    /// the two long fields at the offsets the shell call reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    private struct QueryInfo
    {
        public int Size;
        public long Bytes;
        public long Items;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHQueryRecycleBin(string rootPath, ref QueryInfo info);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHEmptyRecycleBin(IntPtr hwnd, string rootPath, uint flags);

    private const uint NoConfirmation = 0x0001;
    private const uint NoProgressUi = 0x0002;
    private const uint NoSound = 0x0004;

    public long? Bytes()
    {
        var info = new QueryInfo { Size = Marshal.SizeOf<QueryInfo>() };
        // A null root path asks about every drive's bin at once. Any nonzero result yields null,
        // so callers never see a guessed size.
        return SHQueryRecycleBin(null, ref info) == 0 ? info.Bytes : null;
    }

    public bool Empty()
    {
        // A zero window handle and a null root path empty every drive's bin with no owner window.
        var result = SHEmptyRecycleBin(IntPtr.Zero, null, NoConfirmation | NoProgressUi | NoSound);

        // Already empty is what was asked for.
        return result == 0 || result == unchecked((int)0x8000_FFFF);
    }
}

internal sealed class DemoRecycleBin : IRecycleBin
{
    private long _bytes = 1_840_000_000;
    public long? Bytes() => _bytes;
    /// <summary>
    /// Emptying zeroes the count, so a later Bytes call reports 0 and a second Empty still returns
    /// true.
    /// </summary>
    public bool Empty() { _bytes = 0; return true; }
}
