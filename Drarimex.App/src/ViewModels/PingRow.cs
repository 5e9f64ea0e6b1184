/*
 * Formats one ping result for display, adding a CLOSEST marker for the best target and a bar
 * width.
 */
using Drarimex.Core.Network;

namespace Drarimex.App.ViewModels;

public sealed class PingRow
{
    public PingRow(PingResult r, bool best = false) { _result = r; _best = best; }
    private PingResult _result;
    private bool _best;

    public string Name => _result.Target.Name;
    public string Ping => _result.Reached ? $"{_result.Ping:0} ms" : "—";
    public string Detail => _result.Reached
        ? $"jitter {_result.Jitter:0} ms{(_result.LossPercent > 0 ? $" · {_result.LossPercent:0}% lost" : "")}"
        : "No answer";
    public string Verdict => (_best ? _result.Verdict + " · CLOSEST" : _result.Verdict).ToUpperInvariant();

    /// <summary>
    /// The verdict match is exact and case-sensitive.
    /// </summary>
    public bool IsBad => !_result.Reached || _result.Verdict is "High" or "Poor" or "No answer";
    /// <summary>The bar is full at 200 ms and has a floor, so short is still visibly short.</summary>
    public double BarWidth => _result.Reached ? Math.Clamp(_result.Ping / 200 * 220, 3, 220) : 0;
}
