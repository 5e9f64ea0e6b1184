/*
 * Drives the heat tab: the alert title, time and numbered steps come from HeatWatch.Latest and are
 * re-raised by Refresh, and the switch writes HeatAlerts through SettingsViewModel. Open marks the
 * tab visible, creates the sensors once on a worker thread, then starts a DispatcherTimer at the
 * sensors' interval, and Leave stops it. Each tick reads the sensors off the UI thread and turns
 * the reading into tiles, replacing only those that changed.
 */
using Drarimex.App.Platform;
using Drarimex.Core.Sensors;
using System.Collections.ObjectModel;
using System.Windows.Threading;

namespace Drarimex.App.ViewModels;

/// <summary>One number, with where it stands: "RTX 3060", "1.4 GHz", "74 °C".</summary>
public sealed record HeatTile(string Label, string Value, string Detail);

/// <summary>The Heat tab: GPU and CPU readings, refreshed at the sensors' own interval while this tab is open.</summary>
public sealed class HeatViewModel : ObservableObject
{
    private readonly AppServices _services;
    private readonly SettingsViewModel _settings;

    /// <summary>
    /// A DispatcherTimer ticks on the UI thread, so Tiles and ReadError can be changed directly in
    /// the tick.
    /// </summary>
    private readonly DispatcherTimer _timer = new();
    /// <summary>
    /// Created once and kept as a task, so every tick awaits the same sensors instance.
    /// </summary>
    private Task<IHeatSensors>? _sensors;
    /// <summary>
    /// _reading stops a tick from starting while the previous read is still running, for example
    /// when a read takes longer than the interval.
    /// </summary>
    private bool _visible, _reading;

    public HeatViewModel(AppServices services, SettingsViewModel settings)
    {
        _services = services;
        _settings = settings;
        _timer.Tick += async (_, _) => await TickAsync();
        Refresh();
    }

    public ObservableCollection<HeatTile> Tiles { get; } = new();
    public ObservableCollection<string> Steps { get; } = new();

    // The alert's on/off switch, kept in Settings.
    public bool AlertsOn
    {
        get => _settings.Current.HeatAlerts;
        set
        {
            // Saves a copy of the current settings with only HeatAlerts changed, then raises the
            // switch and its text.
            _settings.Save(_settings.Current with { HeatAlerts = value });
            Raise(nameof(AlertsOn));
            Raise(nameof(AlertsText));
        }
    }

    public string AlertsText => AlertsOn
        ? "On. Drarimex keeps an eye on temperatures in the background and tells you once if your PC gets too hot, " +
          "with what to do. You only hear again if it gets clearly worse."
        : "Off. Drarimex won't tell you if your PC gets too hot.";

    private HeatAlert? Latest => _services.HeatWatch.Latest;
    public bool HasAlert => Latest != null;
    public string AlertTitle => Latest?.Title ?? "";
    public string AlertWhen => Latest is { } a ? $"{Format.Ago(a.At)} · {a.Message}" : "";
    public bool AlertIsDanger => Latest?.Level == HeatLevel.Danger;

    /// <summary>Why the numbers are not there, when they are not.</summary>
    public string ReadError { get => _readError; private set { Set(ref _readError, value); Raise(nameof(HasReadError)); } } private string _readError = "";
    public bool HasReadError => ReadError.Length > 0;

    public void Refresh()
    {
        Steps.Clear();
        var n = 0;
        // Steps ["Clean the fans", "Lower the limit"] become "1.  Clean the fans" and "2.  Lower
        // the limit". With no alert the list is left empty.
        foreach (var step in Latest?.Steps ?? Array.Empty<string>()) Steps.Add($"{++n}.  {step}");
        Raise(nameof(HasAlert)); Raise(nameof(AlertTitle)); Raise(nameof(AlertWhen)); Raise(nameof(AlertIsDanger));
        Raise(nameof(AlertsOn)); Raise(nameof(AlertsText));
    }

    /// <summary>Starts reading when the tab is opened. The sensors are set up on the first open, off the
    /// UI thread.</summary>
    public void Open()
    {
        _visible = true;
        Refresh();
        // ??= makes the sensors only on the first open. Later opens reuse the same task.
        _sensors ??= Task.Run(_services.HeatSensors);
        // The timer is not running before the first start or after Leave, so each reopen starts it
        // again.
        if (!_timer.IsEnabled) _ = StartTimerAsync();
    }

    public void Leave()
    {
        _visible = false;
        _timer.Stop();
    }

    private async Task StartTimerAsync()
    {
        // Open sets _sensors before calling this. A failed set-up shows as ReadError and is
        // forgotten, so the next open tries again.
        IHeatSensors sensors;
        try { sensors = await _sensors!; }
        catch (Exception ex)
        {
            _sensors = null;
            ReadError = $"Could not read the sensors: {ex.Message}";
            return;
        }
        _timer.Interval = sensors.Interval;
        // _visible is checked after the await because the tab may have been left while the sensors
        // were being set up.
        if (_visible) _timer.Start();
        // Reads once right away instead of waiting one interval for the first numbers.
        await TickAsync();
    }

    private async Task TickAsync()
    {
        if (_reading || _sensors is null) return;
        _reading = true;
        try
        {
            // This await returns at once once the sensors exist.
            var sensors = await _sensors;
            var reading = await Task.Run(sensors.Read);
            // A good read clears an earlier error.
            ReadError = "";
            // A reading that finishes after the tab was left is dropped.
            if (_visible) Show(reading, sensors.HasGpu);
        }
        catch (Exception ex)
        {
            // Any failure shows as ReadError, and the next tick tries again.
            ReadError = $"Could not read the sensors: {ex.Message}";
        }
        finally
        {
            _reading = false;
        }
    }

    private void Show(HeatReading r, bool hasGpu)
    {
        var tiles = new List<HeatTile>();
        if (r.Gpu is { } gpu)
        {
            // The detail shows thermal slowing first, then the fan speed, then nothing.
            tiles.Add(new HeatTile("GPU TEMPERATURE",
                gpu.TempC is { } t ? $"{t:0} °C" : "—",
                gpu.Limits.HasFlag(GpuLimit.Thermal) ? "Slowing down from heat"
                    : gpu.FanPercent is { } fan ? $"Fans {fan:0}%" : ""));
            // A clock of 1410 MHz shows as "1.4 GHz". A missing value shows "—".
            tiles.Add(new HeatTile("GPU CLOCK",
                gpu.ClockMhz is { } mhz ? $"{mhz / 1000.0:0.0} GHz" : "—",
                gpu.UsePercent is { } use ? $"{use:0}% busy" + (gpu.MaxClockMhz is { } max ? $" · up to {max / 1000.0:0.0} GHz" : "") : ""));
            tiles.Add(new HeatTile("GPU POWER",
                gpu.PowerW is { } w ? $"{w:0} W" : "—",
                gpu.PowerLimitW is { } lim ? $"of {lim:0} W" + (gpu.Limits.HasFlag(GpuLimit.PowerCap) ? " · at its limit" : "") : ""));
        }
        else tiles.Add(new HeatTile("GRAPHICS", "—", hasGpu ? "NVIDIA's tool did not answer" : "Readings need an NVIDIA card"));

        tiles.Add(new HeatTile("CPU SPEED",
            r.CpuMhz is { } clock ? $"{clock / 1000.0:0.0} GHz" : "—",
            r.CpuBaseMhz is { } rated ? $"Rated {rated / 1000.0:0.0} GHz base" + (r.CpuThermalLimit == true ? " · thermal limit" : "") : ""));
        tiles.Add(new HeatTile("CPU LOAD", r.CpuUsePercent is { } load ? $"{load:0}%" : "—", "All cores"));

        // When the count is the same, only the tiles that changed are replaced.
        if (Tiles.Count != tiles.Count) { Tiles.Clear(); foreach (var t in tiles) Tiles.Add(t); }
        else
            for (var i = 0; i < tiles.Count; i++)
                if (Tiles[i] != tiles[i]) Tiles[i] = tiles[i];

    }
}
