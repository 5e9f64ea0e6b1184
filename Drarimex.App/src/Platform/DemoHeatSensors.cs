/*
 * Produces synthetic readings that warm up over time. Each call advances t, and x climbs from 0 to
 * 1 over 30 calls. Small t-modulo terms add jitter to the values.
 */
using Drarimex.Core.Sensors;

namespace Drarimex.App.Platform;

/// <summary>
/// Synthetic readings so a demo build shows the Heat section, throttle diagnosis, peaks
/// and the alert toast without waiting for a game to warm a card.
/// </summary>
internal sealed class DemoHeatSensors : IHeatSensors
{
    public TimeSpan Interval => TimeSpan.FromMilliseconds(500);
    public bool HasGpu => true;
    int _tick;

    public HeatReading Read()
    {
        var t = _tick++;
        double x = Math.Min(1.0, t / 30.0);   // warm up over ~15 seconds
        // At t = 15, x = 0.5, which gives 63 °C and 307.5 W. The flags switch to Thermal from t =
        // 19, the first call where x exceeds 0.6.
        var gpu = new GpuReading(
            TempC: 48 + 30 * x + (t % 3),
            ClockMhz: 2520 + 210 * (1 - x) - (t % 4) * 15,
            MaxClockMhz: 3105,
            PowerW: 180 + 255 * x,
            PowerLimitW: 450,
            FanPercent: 40 + 58 * x,
            UsePercent: 35 + 40 * x,
            Limits: x > 0.6 ? GpuLimit.Thermal : GpuLimit.None);
        return new HeatReading(DateTime.Now,
            CpuUsePercent: 92 + (t % 5), CpuPerformancePercent: 182 - 6 * x - (t % 3),
            CpuBaseMhz: 3000, CpuThermalLimit: false, Gpu: gpu, BusiestThreadPercent: 96 + (t % 4));
    }
}
