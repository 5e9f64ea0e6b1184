/*
 * Shows the Wi-Fi link and nearby networks, the adapter's power-saving state and a separate
 * whole-network check, and exposes them to the view as computed properties and commands. OpenAsync
 * reads the link, neighbours and power state together on a background thread, fills Checks, and
 * stores _link and _around. CheckWholeAsync reuses those two fields for the router report, so its
 * steps are richer after OpenAsync has run. Because nearly every property is computed, each method
 * raises change notifications for the properties it affects in one batch and then asks WPF to
 * re-query command availability.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using Drarimex.App.Platform;
using Drarimex.Core.Network;

namespace Drarimex.App.ViewModels;

/// <summary>Wi-Fi tells you it is there and what you are walking into, and stops short of telling you what to pick: that depends on where you live and what else is there, which this reports once and does not guess at.</summary>
public sealed class WifiViewModel : ObservableObject
{
    public WifiViewModel(AppServices services, SettingsViewModel settings)
    {
        _services = services;
        _settings = settings;
        _powerFix = new WifiPowerFix(services.Network);

        RefreshCommand = new AsyncCommand(OpenAsync);
        // Enabled only when power saving is known to be on; false and null (the plan doesn't
        // control the adapter) both disable it.
        PowerCommand = new AsyncCommand(TurnOffPowerSavingAsync, () => _powerSaving == true);
        // In demo mode this and the location button stay clickable but open nothing.
        AdapterCommand = new RelayCommand(_ => { if (!_services.IsDemo) Launcher.Open("devmgmt.msc"); });
        LocationCommand = new RelayCommand(_ => { if (!_services.IsDemo) Launcher.Open("ms-settings:privacy-location"); });
        // Disabled while a check is running, so a second click can't start an overlapping run.
        WholeCommand = new AsyncCommand(CheckWholeAsync, () => !_wholeBusy);
        // Stays disabled until a check finds a router; the requery at the end of CheckWholeAsync
        // refreshes it.
        RouterCommand = new RelayCommand(_ => { if (_router is not null && !_services.IsDemo) Launcher.Open(_router.AdminUrl); }, _ => _router is not null);
    }
    public ObservableCollection<WifiCheckRow> RouterSteps { get; } = new();

    public ICommand WholeCommand { get; }
    public ICommand RouterCommand { get; }
    public string WholeText => _wholeChecked ? "CHECK AGAIN" : "CHECK WHOLE NETWORK";

    /// <summary>What on the test is going: gateway, then the busy-line test, then devices. The test downloads and uploads to find out how the gateway handles being busy, which costs real data, so it runs only when asked.</summary>
    public string WholeStatus
    {
        get => _wholeStatus; private set => Set(ref _wholeStatus, value);
    }
    private string _wholeStatus =
        "Finds your router, tests how the connection holds up when the line is busy, and counts the devices sharing it. About 25 seconds; it downloads and uploads up to a few hundred MB on fast connections. Nothing on the router is changed.";

    /// <summary>
    /// _wholeChecked is never reset, so after one successful check this stays true even if a later
    /// check stops early.
    /// </summary>
    public bool HasWhole => _wholeChecked;
    public string RouterName => _router?.Name ?? "No router found";
    public string RouterFacts => _router is null ? "" :
        $"At {_router.Address}. The address and password to sign in are usually on a sticker on the router. If the browser warns that the connection isn't private, that's normal for routers: choose Advanced, then continue to {_router.Address}.";

    /// <summary>One letter, because the whole point is a number you can argue with and a grid of milliseconds is not one: the letter is what the forum thread ends up quoting.</summary>
    public string Grade => _busyTest?.Grade ?? "—";
    public bool GradePoor => _busyTest?.Poor ?? false;
    public string GradeText => _busyTest is { } b
        ? $"Delay {b.IdlePing:0} ms when quiet, {b.DownloadPing:0} ms while downloading, {b.UploadPing:0} ms while uploading. Measured {b.DownloadMbps:0} Mbps down, {b.UploadMbps:0} Mbps up."
        : "The internet didn't answer, so the busy-line test couldn't run.";
    /// <summary>
    /// The count includes this PC, so 1 gets its own wording; null means the count couldn't be
    /// obtained.
    /// </summary>
    public string DevicesText => _devices switch
    {
        null => "Couldn't count the devices on this network.",
        1 => "Only this PC is awake on the network right now.",
        { } n => $"{n} devices are awake on the network right now, this PC included. Sleeping phones may not show up.",
    };

    private bool _wholeBusy;
    private bool _wholeChecked;
    private RouterInfo? _router;
    private BusyTest? _busyTest;
    private int? _devices;

    /// <summary>The whole network, which is what "my internet is slow" is almost always about.</summary>
    private async Task CheckWholeAsync()
    {
        _wholeBusy = true;
        // Requery runs before the first await so the button greys out at once.
        CommandManager.InvalidateRequerySuggested();
        try
        {
            WholeStatus = "Looking for your router…";
            var home = _services.Home;
            // Both lookups start here, before anything is awaited, so the device count runs
            // alongside the router lookup and the busy test; devicesTask is awaited last.
            var routerTask = home.RouterAsync();
            var devicesTask = home.DevicesAsync();

            // Progress<T> captures the UI synchronization context when it is created, so status
            // strings reported from BusyAsync are posted back to the UI thread.
            var progress = new Progress<string>(s => WholeStatus = s);
            _router = await routerTask;
            _busyTest = await home.BusyAsync(progress);

            WholeStatus = "Counting devices…";
            // A failure in the device count surfaces here, after the busy test has already
            // finished.
            _devices = await devicesTask;

            RouterSteps.Clear();
            // The report also takes _link and _around from the latest OpenAsync; if it hasn't run,
            // both are null.
            foreach (var step in HomeNetwork.Steps(new HomeNetworkReport(_router, _busyTest, _devices, _link, _around)))
                RouterSteps.Add(new WifiCheckRow(step));
            _wholeChecked = true;
            WholeStatus = "The grade shows how much the delay rises when someone downloads or uploads: A is barely at all, F is a lot. Changes on the router apply to every device at home.";
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Net.Sockets.SocketException or InvalidOperationException)
        {
            // Only these three exception types are caught; fields assigned before the failure,
            // such as _router, keep their new values and are still raised in finally.
            WholeStatus = "The check stopped: " + ex.Message;
        }
        finally
        {
            // Notifications are raised whether the check succeeded or stopped, since every listed
            // property is computed from the fields above.
            _wholeBusy = false;
            foreach (var name in new[] { nameof(WholeText), nameof(HasWhole), nameof(RouterName),
                nameof(RouterFacts), nameof(Grade), nameof(GradePoor), nameof(GradeText), nameof(DevicesText) })
                Raise(name);
            CommandManager.InvalidateRequerySuggested();
        }
    }
    public string Network => _link?.Ssid ?? "";
    /// <summary>
    /// Empty parts are dropped before joining: channel 0 omits the channel, a 0 Mbps link speed
    /// omits the speed, and an empty Standard vanishes, so a link at 80% signal with neither speed
    /// nor standard shows just the band, channel and "80% signal".
    /// </summary>
    public string Facts =>
        _link is { } w
            ? string.Join(" · ", new[]
            {
                $"{Wifi.BandName(w.Band)}{(w.Channel > 0 ? $", channel {w.Channel}" : "")}",
                $"{w.SignalPercent}% signal",
                w.RxMbps > 0 ? $"{w.RxMbps:0} Mbps link" : "",
                w.Standard,
            }.Where(s => s.Length > 0))
            : "";

    public string? Message
    {
        get => _message;
        // HasMessage is derived from Message, so it is raised alongside it.
        private set { Set(ref _message, value); Raise(nameof(HasMessage)); }
    }
    private string? _message;

    public bool HasMessage => Message is not null;

    /// <summary>Set when connected but the scan of nearby networks returns nothing, which on Windows 11 usually means the location switch is off and the privacy rule applies.</summary>
    public bool NeedsLocation { get; private set; }

    /// <summary>What Wi-Fi power saving is doing here, including when the power plan does not control the adapter at all.</summary>
    public string PowerText => _powerSaving switch
    {
        true => "On. The Wi-Fi adapter naps between messages to save power, even while plugged in, which adds small delays that games feel. Turning it off costs nothing on a desktop; on a laptop it only applies while charging.",
        false => "Off while plugged in: the adapter stays awake and answers at once.",
        _ => "This PC doesn't let Windows' power plan control the Wi-Fi adapter.",
    };

    public string PowerTitle => _powerSaving == true ? "Wi-Fi power saving is on" : "Wi-Fi power saving";

    private readonly AppServices _services;
    private readonly SettingsViewModel _settings;
    private readonly WifiPowerFix _powerFix;
    private WifiLink? _link;
    private IReadOnlyList<WifiNeighbour>? _around;
    /// <summary>
    /// Three states: true on, false off, null when the power plan doesn't control the adapter;
    /// PowerText and PowerCommand depend on all three.
    /// </summary>
    private bool? _powerSaving;
    /// <summary>
    /// Keeps OnCable false until the first OpenAsync has finished, so the view doesn't claim a
    /// cable before anything was read.
    /// </summary>
    private bool _loaded;

    public ObservableCollection<WifiCheckRow> Checks { get; } = new();
    public bool SteadyWifi
    {
        get => _settings.Current.SteadyWifi;
        // Saves a copy of the current settings with only SteadyWifi changed, on every set, even if
        // the value is unchanged.
        set { _settings.Save(_settings.Current with { SteadyWifi = value }); Raise(nameof(SteadyWifi)); Raise(nameof(SteadyText)); }
    }
    public string SteadyText => SteadyWifi
        ? "On. While a game runs, Windows doesn't scan for other networks in the background (the cause of a lag spike every minute or so on Wi-Fi) and keeps the connection in low-latency mode. It all returns to normal when the game closes."
        : "Off. While a game runs, Drarimex can stop Windows scanning for other networks in the background, the cause of a lag spike every minute or so on Wi-Fi. It returns to normal when the game closes.";

    public ICommand RefreshCommand { get; }
    public ICommand PowerCommand { get; }
    public ICommand AdapterCommand { get; }
    public ICommand LocationCommand { get; }

    public bool OnWifi => _link is not null;
    public bool OnCable => _loaded && _link is null;

    public async Task OpenAsync()
    {
        // All three reads run in one background task; the fields are assigned after the await,
        // back on the caller's context.
        var (link, around, power) = await Task.Run(() => (_services.Network.Wifi(), _services.Network.Around(), _services.Network.PowerSaving()));
        _link = link;
        _around = around;
        _powerSaving = power;
        _loaded = true;

        Checks.Clear();
        if (link is not null)
            foreach (var check in Wifi.Check(link, around))
                Checks.Add(new WifiCheckRow(check));
        // NeedsLocation has no notifying setter; it is raised in the batch below.
        NeedsLocation = link is not null && around is null;

        // SteadyWifi and SteadyText are included so that a settings change made elsewhere shows up
        // on refresh.
        foreach (var name in new[] { nameof(OnWifi), nameof(OnCable), nameof(Network), nameof(Facts), nameof(PowerText),
            nameof(PowerTitle), nameof(NeedsLocation), nameof(SteadyWifi), nameof(SteadyText) })
            Raise(name);
        CommandManager.InvalidateRequerySuggested();
    }

    private async Task TurnOffPowerSavingAsync()
    {
        try
        {
            var record = await Task.Run(_powerFix.Apply);
            // The record returned by Apply is stored only when Apply succeeds; an
            // InvalidOperationException skips the save and shows its message instead.
            await _services.Store.SaveAsync(record);
            Message = "Done: the Wi-Fi adapter stays awake while plugged in. To go back, use Tune-up › History › Undo changes.";
        }
        catch (InvalidOperationException ex)
        {
            Message = ex.Message;
        }
        // Runs after both success and failure, re-reading the power state so PowerText, PowerTitle
        // and PowerCommand reflect what actually happened.
        await OpenAsync();
    }
}

/// <summary>One row of the check-up.</summary>
public sealed class WifiCheckRow
{
    private readonly WifiCheck _check;
    public WifiCheckRow(WifiCheck check) => _check = check;

    public string Title => _check.Title;
    public string Text => _check.Text;
    /// <summary>
    /// Any state other than Problem and Advice, including values added later, shows as GOOD.
    /// </summary>
    public string State => _check.State switch
    {
        WifiCheckState.Problem => "FIX THIS",
        WifiCheckState.Advice => "WORTH A LOOK",
        _ => "GOOD",
    };

    /// <summary>
    /// Only Problem counts as a problem; Advice rows are not flagged.
    /// </summary>
    public bool IsProblem => _check.State == WifiCheckState.Problem;
}
