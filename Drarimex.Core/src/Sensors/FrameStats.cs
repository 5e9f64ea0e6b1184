/*
 * FrameStatsBuilder takes frame intervals in milliseconds one at a time and keeps a histogram,
 * running totals, a stutter count and a 60-frame sliding window. Build then condenses these into a
 * FrameStats record. The window serves both CurrentFps and the stutter test, which judges each
 * frame against the frames before it. FrameStats turns the stutter count into a rate per ten
 * minutes and a one-word smoothness rating.
 */
namespace Drarimex.Core.Sensors;

/// <summary>
/// What the frames looked like: how fast, and how even. FPS alone is a number; this is whether the
/// game held that rate or kept missing it, which is what someone sensitive to stutter is paying for.
/// </summary>
public sealed record FrameStats(double AvgFps, double LowFps, int Stutters, int Frames, double Seconds)
{
    /// <summary>
    /// Example: 3 stutters over 300 seconds is 3 / 0.5 = 6 per ten minutes, which rates as
    /// Stuttery.
    /// </summary>
    public double StuttersPerTenMinutes => Seconds <= 0 ? 0 : Stutters / (Seconds / 600);

    /// <summary>Plain words for the reports and the drawer; the numbers stay for anyone who wants them.</summary>
    public string Smoothness => StuttersPerTenMinutes switch
    {
        < 1 => "Smooth",
        < 6 => "A few hitches",
        _   => "Stuttery",
    };
}

/// <summary>
/// Takes each frame interval and keeps how long it took. 2501 buckets of 0.1 ms hold up to 250 ms;
/// anything slower lands in the last bucket, so a long hitch costs one add instead of an array.
/// </summary>
public sealed class FrameStatsBuilder
{
    private readonly int[] _buckets = new int[2501];          // 0.1 ms each, to 250 ms.
    // The rate of recent frames, which a stutter is measured against, decided from what came
    // before rather than from the whole run.
    private readonly Queue<double> _recent = [];
    private double _recentSum;
    private const int Window = 60;

    /// <summary>
    /// The rate right now, from the last frames rather than the whole run.
    /// </summary>
    public double? CurrentFps =>
        _recent.Count >= 10 && _recentSum > 0 ? Math.Round(_recent.Count / (_recentSum / 1000)) : null;

    private double _sum;
    private int _count;
    private int _stutters;

    public int Frames => _count;

    const double BucketMs = 0.1, MaxMs = 250, PauseMs = 1000; // an interval this long is a pause, not a frame.

    public void Add(double ms)
    {
        // Invalid readings and pauses are not frames.
        if (double.IsNaN(ms) || ms <= 0 || ms >= PauseMs) return;

        // Which rate the game is holding right now, from the frames already heard, so the
        // stutter test below is measured against this stretch and not the whole run.
        if (_recent.Count >= 20)
        {
            // The mean comes from the window before this frame is added. At a mean of 16.7 ms a
            // frame must exceed about 41.8 ms; at 5 ms the 16 ms margin rules, so it must exceed
            // 21 ms.
            var mean = _recentSum / _recent.Count;
            // A stutter is a frame well above the recent rate: more than 2.5 times it and
            // more than 16 ms over it.
            if (ms > mean * 2.5 && ms > mean + 16)
                _stutters++;
        }
        _recent.Enqueue(ms);
        _recentSum += ms;
        // Keeps the window at 60 frames, with _recentSum always equal to the sum of what the queue
        // holds.
        if (_recent.Count > Window)
            _recentSum -= _recent.Dequeue();
        _buckets[Math.Min(_buckets.Length - 1, (int)(ms / BucketMs))]++;
        _sum += ms;
        _count++;
    }

    /// <summary>Null until there were enough frames to mean anything, so a launcher's own pause is not a measurement.</summary>
    public FrameStats? Build()
    {
        if (_count < 300 || _sum <= 0) return null;

        // 1% low: the rate over the slowest 1% of frames.
        var low = Math.Max(1, _count / 100);
        var slowest = 0;
        var ms = MaxMs;
        // Counts down from the slowest bucket until at least 1% of frames are gathered: with 1000
        // frames, low is 10, and if the tenth-slowest frame falls in bucket 400, the midpoint of
        // 40.05 ms gives a 1% low of about 25.0.
        for (var i = _buckets.Length - 1; i >= 0; i--)
        {
            slowest += _buckets[i];
            if (slowest < low) continue;
            ms = (i + 0.5) * BucketMs;
            break;
        }
        return new FrameStats(Math.Round(_count / (_sum / 1000), 1),
                              Math.Round(1000 / ms, 1),
                              _stutters, _count, Math.Round(_sum / 1000, 1));
    }
}
