using System;
using System.Collections.Generic;

namespace Drarimex.Core.Sensors
{
    /// <summary>One verdict on a run: its tone, title and detail.</summary>
    public sealed record HeatVerdict(HeatTone Tone, string Title, string Detail);

    /// <summary>What a run came to, and what to say about it.</summary>
    public sealed record HeatSummary(
        TimeSpan Length,
        int Samples,
        double? GpuPeakC,
        double? GpuPeakW,
        double? GpuTopMhz,
        double? CpuTopMhz,
        double? CpuLoadedStartMhz,
        double? CpuLoadedEndMhz,
        IReadOnlyList<HeatVerdict> Verdicts);
}
