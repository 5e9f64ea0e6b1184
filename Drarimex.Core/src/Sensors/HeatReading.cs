/*
 * Holds one timed CPU and GPU sample, and CpuMhz scales the base clock by the performance percent,
 * so 120 and 3000 give 3600, or null if either is missing.
 */
using System;

namespace Drarimex.Core.Sensors
{
    public sealed record HeatReading(
        DateTime Time,
        double? CpuUsePercent,
        double? CpuPerformancePercent,
        double? CpuBaseMhz,
        bool? CpuThermalLimit,
        GpuReading Gpu,
        double? BusiestThreadPercent = null)
    {
        /// <summary>CPU clock as the performance counter sees it.</summary>
        public double? CpuMhz => CpuPerformancePercent is { } p && CpuBaseMhz is { } b ? p / 100 * b : null;
    }
}
