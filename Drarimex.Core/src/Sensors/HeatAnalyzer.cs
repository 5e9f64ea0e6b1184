/*
 * Turns a recorded list of sensor readings into a HeatSummary of peaks, average CPU clocks at the
 * start and end, and plain-language HeatVerdicts. Graphics-card verdicts are judged only from
 * samples where the card was busy. Processor slowdown comes from comparing the average clock at
 * the start of the processor's busy samples with the end. A separate warning is added whenever
 * any reading carried a Windows CPU thermal limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Drarimex.Core.Sensors;

public static class HeatAnalyzer
{
    public const double LoadedCpu = 70;
    public const double LoadedGpu = 60;

    public const double GpuHotC = 83;

    public static HeatSummary Summarise(IReadOnlyList<HeatReading> readings)
    {
        var verdicts = new List<HeatVerdict>();

        // An empty list yields zero span, zero count, all-null figures and no verdicts.
        if (readings.Count == 0)
        {
            return new HeatSummary(TimeSpan.Zero, 0, null, null, null, null, null, null, verdicts);
        }

        // Duration comes only from the first and last readings, so the list is taken to be in time
        // order.
        var span = readings[^1].Time - readings[0].Time;

        var gpu = readings.Where(r => r.Gpu is not null).Select(r => r.Gpu!).ToList();
        // A null UsePercent never matches the pattern, so that sample counts toward peaks but not
        // toward busy time.
        var busyGpu = gpu.Where(g => g.UsePercent is >= LoadedGpu).ToList();
        var gpuPeakTemp = gpu.Max(g => g.TempC);
        var gpuPeakPower = gpu.Max(g => g.PowerW);
        var gpuPeakClock = gpu.Max(g => g.ClockMhz);

        if (busyGpu.Count > 0)
        {
            var thermal = busyGpu.Count(g => g.Limits.HasFlag(GpuLimit.Thermal));
            var power = busyGpu.Count(g => g.Limits.HasFlag(GpuLimit.PowerBrake));
            var cap = busyGpu.Count(g => g.Limits.HasFlag(GpuLimit.PowerCap));

            // Exactly one of these three heat verdicts is added. Any thermal slowdown outranks a
            // high peak temperature, which outranks the all-clear.
            if (thermal > 0)
            {
                verdicts.Add(new HeatVerdict(
                    HeatTone.Warning,
                    $"The graphics card slowed itself down from heat {Share(thermal, busyGpu.Count)} of the time it was busy",
                    $"It reached {gpuPeakTemp:0} °C. Clean dust from its fans, give the case more airflow, or set a more aggressive fan curve."));
            }
            else if (gpuPeakTemp >= GpuHotC)
            {
                verdicts.Add(new HeatVerdict(HeatTone.Note,
                    $"The graphics card ran hot, up to {gpuPeakTemp:0} °C",
                    "It did not slow down, but it is near the point where it would. More case airflow helps."));
            }
            else
            {
                verdicts.Add(new HeatVerdict(HeatTone.Ok,
                    $"The graphics card stayed cool: {gpuPeakTemp:0} °C at most",
                    "It never slowed down because of heat."));
            }

            if (power > 0)
            {
                verdicts.Add(new HeatVerdict(HeatTone.Warning,
                    "The power supply asked the graphics card to slow down",
                    "This points at the power cable or power supply. Check the card's power connector is pushed fully in."));
            }

            // Integer division: with 5 busy samples, 5 / 2 = 2, so the cap flag must appear in at
            // least 3 of them.
            if (cap > busyGpu.Count / 2)
            {
                verdicts.Add(new HeatVerdict(HeatTone.Ok,
                    "The graphics card spent its full power budget",
                    $"Up to {gpuPeakPower:0} W. That is how it is meant to run under full load, not a problem."));
            }
        }
        else if (gpu.Count > 0)
        {
            verdicts.Add(new HeatVerdict(HeatTone.Note,
                "The graphics card was never busy",
                $"It peaked at {gpuPeakTemp:0} °C. Record while rendering or playing to test it under load."));
        }

        var cpu = readings.Where(r => r.CpuMhz is not null).ToList();
        var loaded = cpu.Where(r => r.CpuUsePercent is >= LoadedCpu).ToList();
        double? start = null;
        double? end = null;

        // Fewer than 10 busy clock samples is judged too short to compare.
        if (loaded.Count >= 10)
        {
            // Each end window is a sixth of the samples but never under 5. For example, 60 samples
            // give 10-sample windows, and 10 to 35 samples give 5, so 10 samples split into two
            // halves without overlap.
            var chunk = Math.Max(5, loaded.Count / 6);
            start = loaded.Take(chunk).Average(r => r.CpuMhz!.Value);
            end = loaded.TakeLast(chunk).Average(r => r.CpuMhz!.Value);

            // A drop of 12% or more warns. For example, starting at 4500 MHz and ending at 3900
            // gives 1 - 0.867 = 0.133.
            if ((1 - end.Value / start.Value) >= 0.12)
            {
                verdicts.Add(new HeatVerdict(HeatTone.Warning,
                    $"The processor slowed from {start / 1000.0:0.0} to {end / 1000.0:0.0} GHz as it worked",
                    "That pattern usually means it is getting too hot. Check the CPU cooler is seated and its fans spin; on 13th and 14th gen Intel also keep the BIOS up to date."));
            }
            else
            {
                verdicts.Add(new HeatVerdict(HeatTone.Ok,
                    $"The processor held its speed: about {end / 1000.0:0.0} GHz under load",
                    "No sign of slowing down from heat."));
            }
        }
        else
        {
            verdicts.Add(new HeatVerdict(HeatTone.Note,
                "The processor was not busy for long enough to judge",
                "Record for a few minutes while rendering, simulating or compiling."));
        }

        // A null flag is ignored; only an explicit true warns.
        if (readings.Any(r => r.CpuThermalLimit == true))
        {
            verdicts.Add(new HeatVerdict(HeatTone.Warning,
                "Windows reported a thermal limit",
                "The motherboard told Windows to slow the processor down because of heat."));
        }

        // Peak CPU clock is null when no reading had one. Start and end stay null unless the
        // 10-sample comparison ran.
        return new HeatSummary(span, readings.Count, gpuPeakTemp, gpuPeakPower, gpuPeakClock,
            cpu.Count > 0 ? cpu.Max(r => r.CpuMhz) : null, start, end, verdicts);
    }

    /// <summary>
    /// Buckets part of whole by integer cross-multiplication instead of division. For example, 3 of
    /// 4 gives most (12 &gt;= 9), 2 of 4 half, 1 of 8 some (10 &gt;= 8), and 1 of 20 a little.
    /// </summary>
    private static string Share(int part, int whole)
        => part * 4 >= whole * 3 ? "most" : part * 2 >= whole ? "half" : part * 10 >= whole ? "some" : "a little";
}
