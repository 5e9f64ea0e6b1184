/*
 * Builds an nvidia-smi query and parses the first line of its output into a GpuReading. Parse
 * reads fields by position in the order Query lists them, so the two must change together. The six
 * clock-reason flags are folded into a single GpuLimit value.
 */
using System;
using System.Globalization;
using System.Linq;

namespace Drarimex.Core.Sensors
{
    /// <summary>One reading of the discrete GPU.</summary>
    public sealed record GpuReading(
        double? TempC,
        double? ClockMhz,
        double? MaxClockMhz,
        double? PowerW,
        double? PowerLimitW,
        double? UsePercent,
        double? FanPercent,
        GpuLimit Limits);

    /// <summary>
    /// Reads the discrete GPU with nvidia-smi.
    /// </summary>
    public static class NvidiaSmi
    {
        /// <summary>The query string for <paramref name="eventReasons"/> nvidia-smi.</summary>
        public static string Query(bool eventReasons)
        {
            // Only the field prefix changes; both prefixes name the same six reasons, so Parse
            // reads either output the same way.
            var reasons = eventReasons ? "clocks_event_reasons" : "clocks_throttle_reasons";
            return
                "temperature.gpu,clocks.gr,clocks.max.gr,power.draw,power.limit," +
                "utilization.gpu,fan.speed," +
                $"{reasons}.gpu_idle,{reasons}.sw_power_cap," +
                $"{reasons}.hw_slowdown,{reasons}.hw_thermal_slowdown," +
                $"{reasons}.sw_thermal_slowdown,{reasons}.hw_power_brake_slowdown";
        }

        /// <summary>Parses one line of output. Null when there is no GPU to read.</summary>
        public static GpuReading Parse(string output)
        {
            // Only the first non-empty trimmed line is read, and any later lines are ignored.
            var line = output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .FirstOrDefault();
            if (line is null) return null;

            var fields = line.Split(',').Select(s => s.Trim()).ToArray();

            // Invariant culture means "." is the decimal point in any locale, and non-numeric text
            // becomes null.
            static double? N(string s) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : null;
            static bool Active(string s) => s.Equals("Active", StringComparison.OrdinalIgnoreCase);

            // Seven numeric fields plus six reason fields make thirteen, and a shorter line is
            // treated as no reading.
            if (fields.Length < 13) return null;
            if (N(fields[0]) is null && N(fields[1]) is null) return null;

            var limits = GpuLimit.None;
            if (Active(fields[7]))  limits |= GpuLimit.Idle;
            if (Active(fields[8]))  limits |= GpuLimit.PowerCap;
            // Indexes 10 and 11 are the hardware and software thermal slowdowns, and both count as
            // Thermal.
            if (Active(fields[10]) || Active(fields[11])) limits |= GpuLimit.Thermal;
            if (Active(fields[12])) limits |= GpuLimit.PowerBrake;
            // A hardware slowdown at index 9 counts as Other only when no thermal or power-brake
            // reason explains it, so with index 9 and index 12 both Active the result is
            // PowerBrake alone.
            if (Active(fields[9]) && !limits.HasFlag(GpuLimit.Thermal) && !limits.HasFlag(GpuLimit.PowerBrake))
                limits |= GpuLimit.Other;

            return new GpuReading(N(fields[0]), N(fields[1]), N(fields[2]), N(fields[3]), N(fields[4]), N(fields[5]), N(fields[6]), limits);
        }
    }
}
