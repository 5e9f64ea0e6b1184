/*
 * Samples heat in the background and reports alerts. Start arms a thread-pool timer. On the first
 * enabled tick, the timer builds the sensors; each tick then reads them and feeds HeatWatch. An
 * alert is stored in Latest and raised through Alert. Demo mode runs no timer and seeds Latest in
 * the constructor instead.
 */
using System.ComponentModel;
using System.IO;
using Drarimex.Core.Sensors;

namespace Drarimex.App.Platform;

/// <summary>
/// Samples the sensors on its own timer and feeds the <see cref="HeatWatch"/>; raised alerts
/// travel to the UI through <see cref="Alert"/>. <see cref="Enabled"/> is the settings toggle,
/// checked on the worker.
/// </summary>
public sealed class HeatWatchService : IDisposable
{
    static readonly TimeSpan Every = TimeSpan.FromSeconds(20);
    readonly Func<IHeatSensors> _factory;
    readonly bool _demo;
    readonly HeatWatch _watch = new();
    IHeatSensors? _sensors;
    System.Threading.Timer? _timer;
    int _busy;

    /// <summary>Whether a tick samples at all; checked on each tick.</summary>
    public Func<bool> Enabled { get; set; } = () => true;

    public HeatWatchService(Func<IHeatSensors> sensors, bool demo)
    {
        _factory = sensors;
        _demo = demo;
        if (demo)
        {
            // A demo build shows the section, the toast and the throttle diagnosis without
            // waiting on real hardware.
            var hot = new HeatReading(DateTime.Now, 80, 150, 3000, false,
                new GpuReading(88, 1700, 2100, 210, 220, 98, 85, GpuLimit.Thermal));
            // Feeds the same hot reading up to three times, with timestamps 20 s apart starting
            // two hours back, and stops at the first alert Feed returns.
            for (int i = 0; i < 3 && Latest == null; i++)
                Latest = _watch.Feed(hot, DateTimeOffset.Now.AddHours(-2).AddSeconds(20 * i));
        }
    }

    public HeatAlert? Latest { get; private set; }
    public event Action<HeatAlert>? Alert;

    public void Start()
    {
        if (_demo || _timer != null) return;
        // The first tick comes after 30 s, then one every 20 s.
        _timer = new System.Threading.Timer(_ => Tick(), null, TimeSpan.FromSeconds(30), Every);
    }

    void Tick()
    {
        // The exchange lets only one tick run at a time. A tick that fires while a slow read is
        // still running just returns.
        if (!Enabled() || Interlocked.Exchange(ref _busy, 1) == 1) return;
        try
        {
            // The sensors are built on the worker at the first enabled tick, so counter probing
            // never runs on the thread that calls Start.
            _sensors ??= _factory();
            var alert = _watch.Feed(_sensors.Read(), DateTimeOffset.Now);
            if (alert != null)
            {
                Latest = alert;
                // Alert is raised on a thread-pool thread, so handlers that touch the UI must
                // marshal to it themselves.
                Alert?.Invoke(alert);
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception
                                        or IOException or UnauthorizedAccessException)
        {
            // a vanished counter / mid-switch exe: the next period just tries again
        }
        finally { Interlocked.Exchange(ref _busy, 0); }
    }

    public void Dispose()
    {
        _timer?.Dispose();
        (_sensors as IDisposable)?.Dispose();
    }
}
