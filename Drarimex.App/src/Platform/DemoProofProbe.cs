/*
 * Returns canned values after short delays. Row 0 of Steps supplies the first full reading, and
 * row 1 supplies every later one.
 */
using Drarimex.Core.Hardware;
using Drarimex.Core.Proof;

namespace Drarimex.App.Platform;

/// <summary>Canned readings for demo mode: a first set, then a second set for every later reading.</summary>
internal sealed class DemoProofProbe : IProofProbe
{
    private static readonly double[][] Steps =
    [
        [38.4, 2.31, 41.2, 74.5],
        [31.6, 2.27, 55.8, 66.2],
    ];

    private int _reading;
    private int _step;
    /// <summary>
    /// Column 0 is startup, columns 1 and 2 are successive benchmark runs, and column 3 is render
    /// time. The row is capped at the last one.
    /// </summary>
    private double Value(int metric) => Steps[Math.Min(_reading, Steps.Length - 1)][metric];

    public async Task<StartupTiming?> StartupAsync(CancellationToken ct)
    {
        await Task.Delay(500, ct);
        // Resetting _step starts the benchmark sequence over, so the next RunAsync call returns
        // column 1.
        _step = 0;
        return new(DateTimeOffset.Now.AddHours(-_reading - 1), Value(0));
    }

    public bool CanRenderIn(InstalledApp app) => app.Name == "Blender";

    public async Task<double?> AppRenderSecondsAsync(InstalledApp app, CancellationToken ct)
    {
        await Task.Delay(1200, ct);
        var seconds = Value(3);
        // A render completes a reading. For example, the first reading gives 38.4, 2.31, 41.2 and
        // 74.5, after which row 1 is used.
        _reading++;
        return seconds;
    }

    public async Task<double> RunAsync(Func<double> benchmark, CancellationToken ct)
    {
        await Task.Delay(900, ct);
        return Value(++_step);
    }
}
