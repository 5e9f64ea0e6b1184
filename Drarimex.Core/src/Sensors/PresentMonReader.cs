/*
 * Splits each comma-separated line, takes the first non-blank line as the header that locates the
 * frame-time and swap-chain columns, then files each later row's frame time under its swap-chain
 * value in a builder of its own. Build and CurrentFps both pick the builder holding the most
 * frames, so every figure comes from the chain that drew most. Lines must arrive in file order
 * with the header first.
 */
using System.Globalization;
using Drarimex.Core.Sensors;

namespace Drarimex.Core.Sensors;

/// <summary>
/// Reads the CSV that PresentMon writes (one line per frame) and turns it into frame
/// statistics. Works a line at a time, so the caller decides how to feed it: from a
/// file handle, a stream, or a string in a test.
/// </summary>
public sealed class PresentMonReader
{
    /// <summary>
    /// Header width; a row with fewer fields is dropped as incomplete, e.g. 9 fields under a
    /// 10-column header.
    /// </summary>
    private int _columns;
    /// <summary>
    /// Stays -1 when the header has no SwapChainAddress column, and then every frame lands in one
    /// chain keyed by the empty string.
    /// </summary>
    private int _swapChainColumn = -1;
    /// <summary>
    /// Doubles as the header-read flag: if the header lacks MsBetweenPresents, IndexOf gives -1 and
    /// the next non-blank line is taken as the header again.
    /// </summary>
    private int _msBetweenPresentsColumn = -1;
    /// <summary>
    /// Keyed by the swap-chain text exactly as written in the row.
    /// </summary>
    private readonly Dictionary<string, FrameStatsBuilder> _chains = new();

    /// <summary>Whether the header has been read; call this to see the columns are in.</summary>
    public bool HasHeader => _msBetweenPresentsColumn >= 0;

    /// <summary>
    /// Feed one line. The first non-blank line is taken as the header and says where the
    /// timing columns are; everything after is a frame. <c>SwapChainAddress</c> is the
    /// window's swap chain, so reading each chain's times separately keeps the game apart
    /// from the desktop and anything else that happened to be on screen.
    /// </summary>
    public void Line(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return;
        var p = line.Split(',');

        if (_msBetweenPresentsColumn < 0)
        {
            // Trimmed so spaces after commas don't stop the exact, case-sensitive IndexOf match.
            var h = p.Select(c => c.Trim()).ToList();
            _msBetweenPresentsColumn = h.IndexOf("MsBetweenPresents");
            _swapChainColumn = h.IndexOf("SwapChainAddress");
            _columns = h.Count;
            return;
        }

        // Both column indexes are below the header width, so passing this check makes the indexing
        // below in range.
        if (p.Length < _columns || p.Length <= _msBetweenPresentsColumn) return;

        // PresentMon writes times in milliseconds. Exactly that number of milliseconds,
        // between this frame and the last, is how long the frame took.
        if (!double.TryParse(p[_msBetweenPresentsColumn], NumberStyles.Float, CultureInfo.InvariantCulture, out var ms))
            return;

        var chain = _swapChainColumn >= 0 ? p[_swapChainColumn] : "";
        // The first frame seen on a chain creates its builder.
        if (!_chains.TryGetValue(chain, out var b)) _chains[chain] = b = new FrameStatsBuilder();
        b.Add(ms);
    }

    /// <summary>The frame-time statistics of the chain that drew most.</summary>
    public FrameStats? Build()
        => _chains.Values.OrderByDescending(b => b.Frames).FirstOrDefault()?.Build();

    /// <summary>Frame rate over roughly the last second of the busiest chain; what the overlay shows.</summary>
    public double? CurrentFps
        => _chains.Values.OrderByDescending(b => b.Frames).FirstOrDefault()?.CurrentFps;
}
