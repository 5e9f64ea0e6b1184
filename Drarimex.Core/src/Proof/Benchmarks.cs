/*
 * Times two workloads for before-and-after comparisons. CpuRender keeps the fastest of several
 * marble renders, and MemoryCopy keeps the highest copy rate across all processors. Both check ct
 * between runs but not during a run.
 */
using System.Diagnostics;
using Drarimex.Core.Visual;

namespace Drarimex.Core.Proof;

/// <summary>
/// Measurements taken before and after a change, so the two can be compared.
/// </summary>
public static class Benchmarks
{
    /// <summary>Renders a marble image of the given size and returns the fastest run in seconds.
    /// A small render first warms up.</summary>
    public static double CpuRender(int runs = 3, int width = 3840, int height = 2160, CancellationToken ct = default)
    {
        // The warm-up result is discarded and its time is not counted.
        MarbleGenerator.Generate(640, 360, null);

        // With runs of 0 the loop never runs, and the result stays double.MaxValue.
        double best = double.MaxValue;
        for (int run = 0; run < runs; run++)
        {
            ct.ThrowIfCancellationRequested();
            var watch = Stopwatch.StartNew();
            MarbleGenerator.Generate(width, height, null);
            best = Math.Min(best, watch.Elapsed.TotalSeconds);
        }

        return best;
    }

    /// <summary>Copies a buffer of the given size across all processors and returns the best
    /// rate in gigabytes per second, counting both the read and the write.</summary>
    public static double MemoryCopy(int runs = 5, int megabytes = 512, CancellationToken ct = default)
    {
        long size = megabytes * 1024L * 1024L;
        byte[] from = GC.AllocateUninitializedArray<byte>((int)size);
        byte[] to = GC.AllocateUninitializedArray<byte>((int)size);
        Array.Fill(from, (byte)7);
        Array.Fill(to, (byte)0);

        int parts = Math.Max(1, Environment.ProcessorCount);
        // Example with 512 MB and 3 processors: size 536,870,912 gives a chunk of 178,956,970. The
        // last part starts at 357,913,940 and takes the remaining 178,956,972 bytes.
        long chunk = size / parts;

        // With runs of 0 the result stays 0.
        double best = 0;
        for (int run = 0; run < runs; run++)
        {
            ct.ThrowIfCancellationRequested();
            var watch = Stopwatch.StartNew();
            Parallel.For(0, parts, part =>
            {
                long start = part * chunk;
                long length = part == parts - 1 ? size - start : chunk;
                from.AsSpan((int)start, (int)length).CopyTo(to.AsSpan((int)start, (int)length));
            });
            // The 2 counts both the read and the write. For example, 536,870,912 bytes in 0.1 s
            // gives 2 × 536,870,912 / 0.1 / 1e9 ≈ 10.74, in decimal gigabytes.
            best = Math.Max(best, 2d * size / watch.Elapsed.TotalSeconds / 1e9);
        }

        return best;
    }
}
