/*
 * Drives the drivers screen through two flows that run independently. The Windows Update flow
 * fills Updates through SearchAsync, then passes the chosen DriverItem ids to InstallAsync,
 * guarded by _busy. The NVIDIA flow keeps the last catalogue answer in _check and guards it with
 * _nvidiaBusy, _installing and _recheck, while settings hold the chosen kind and the release
 * Drarimex installed. Every graphics-card property reads the hardware profile again through
 * _profile, so raising its name is enough to refresh it. Open starts the first check and search,
 * and each install finishes by checking or searching again.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Drarimex.App.Platform;
using Drarimex.Core.Doctor;
using Drarimex.Core.Drivers;
using Drarimex.Core.Hardware;

namespace Drarimex.App.ViewModels;

public sealed class DriversViewModel : ObservableObject
{
    private readonly IDriverUpdates _drivers;
    private readonly INvidiaDrivers _nvidia;
    private readonly SettingsViewModel _settings;
    /// <summary>
    /// Called on every read of Gpu rather than captured once, so a later hardware scan shows up as
    /// soon as the properties are raised again.
    /// </summary>
    private readonly Func<HardwareProfile> _profile;

    /// <summary>
    /// Holds the answer for the kind that was current when NVIDIA was asked; null means not asked
    /// yet or thrown away after a change of kind, and Step then reads as Current.
    /// </summary>
    private NvidiaCheck? _check;
    /// <summary>
    /// _nvidiaBusy covers both checking and installing, _installing covers installing only, and
    /// _recheck records that a check was requested while another was running.
    /// </summary>
    private bool _nvidiaBusy, _nvidiaChecked, _installing, _recheck;
    /// <summary>
    /// _installedNow is the release the installer reported this session; it takes precedence
    /// because the hardware profile may still show the previous driver.
    /// </summary>
    private string? _nvidiaResult, _installedNow;

    public ObservableCollection<DriverItem> Updates { get; } = new();

    public DriversViewModel(IDriverUpdates drivers, INvidiaDrivers nvidia, SettingsViewModel settings, Func<HardwareProfile> profile)
    {
        _drivers = drivers;
        _nvidia = nvidia;
        _settings = settings;
        _profile = profile;
        // These CanExecute checks read plain fields, so Busy and NvidiaBusy call
        // InvalidateRequerySuggested to make buttons re-evaluate them.
        NvidiaUpdateCommand = new AsyncCommand(UpdateNvidiaAsync, () => CanUpdateNvidia);
        NvidiaCheckCommand = new AsyncCommand(() => CheckNvidiaAsync(), () => !_nvidiaBusy);
        SearchCommand = new AsyncCommand(SearchAsync, () => !_busy);
        // Enabled only while at least one item is ticked; each DriverItem triggers a requery when
        // its tick changes.
        InstallCommand = new AsyncCommand(InstallAsync, () => !_busy && Updates.Any(u => u.IsChosen));
        // Does nothing when the card's maker is not one of the three known vendors.
        VendorCommand = new RelayCommand(_ => { if (VendorUrl is { } url) Launcher.Open(url); });
    }

    private string _status = "";
    /// <summary>
    /// _searched switches the button caption to CHECK AGAIN and stops Open from searching a second
    /// time.
    /// </summary>
    private bool _busy, _searched;
    public string Status { get => _status; private set => Set(ref _status, value); }

    private string? _result;
    public string? Result { get => _result; private set { Set(ref _result, value); Raise(nameof(HasResult)); } }
    public bool HasResult => Result != null;
    public bool HasUpdates => Updates.Count > 0;

    public ICommand SearchCommand { get; }
    public ICommand InstallCommand { get; }
    public ICommand VendorCommand { get; }
    public string SearchText => _searched ? "CHECK AGAIN" : "CHECK NOW";

    // --- graphics drivers -------------------------------------------------
    //
    // Windows Update barely carries them, and what it has is often old. Drarimex reads the GPU
    // this computer actually has, shows how old its driver is, and sends the player to the
    // maker, which is the only place with the newest.

    /// <summary>The discrete graphics card when there is one, otherwise the primary one.</summary>
    private GpuInfo? Gpu => _profile()?.Gpus.FirstOrDefault(g => g.IsDiscrete) ?? _profile()?.PrimaryGpu;

    public string GpuTitle => Gpu is { } g ? Format.GpuName(g.Name) : "Graphics card";

    public string GpuDetail
    {
        get
        {
            if (Gpu is not { } gpu) return "Reading this PC…";
            // Worked example: 20 days gives "recent", 100 days gives 100/30 = "3 months old", and
            // 200 days gives "200 days old"; an unknown age gives an empty string that the join
            // below drops.
            int? days = gpu.DriverAgeDays(DateTime.Today);
            string age = days is null ? "" : days < 45 ? "recent" : days < 180 ? $"{days / 30} months old" : $"{days} days old";

            // Show the release the player recognises, and say when the driver was installed just now.
            string recorded = string.IsNullOrEmpty(gpu.DriverVersion) ? "" : "Driver " + gpu.DriverVersion;
            // Applies only when the installer's release differs from the one the profile reports,
            // meaning the profile has not caught up with the new driver yet.
            if (_installedNow is { } now && gpu.Vendor == GpuVendor.Nvidia && now != NvidiaDriver.Release(gpu.DriverVersion))
            {
                recorded = "NVIDIA driver " + now;
                age = "installed just now";
            }

            // The kind label only appears when the settings record that Drarimex installed exactly
            // this release; it replaces the text above but keeps the "installed just now" age.
            if (gpu.Vendor == GpuVendor.Nvidia && InstalledStudio is { } studio && Installed is { } shipped)
                recorded = (studio ? "Studio" : "Game Ready") + " driver " + shipped;

            string dates = string.Join(" · ", new[] { recorded, age }.Where(s => s.Length > 0));

            string note = gpu.Vendor switch
            {
                GpuVendor.Nvidia => "Windows Update offers graphics drivers late, if at all, so Drarimex asks NVIDIA directly.",
                GpuVendor.Amd => "Windows Update offers graphics drivers late, if at all. The newest come from AMD Software: Adrenalin Edition, or AMD's site.",
                GpuVendor.Intel => "Windows Update offers graphics drivers late, if at all. The newest come from Intel's Driver & Support Assistant.",
                _ => "The newest graphics drivers come from the card's maker.",
            };
            // With neither a version nor an age, only the vendor note is shown.
            return dates.Length > 0 ? dates + ". " + note : note;
        }
    }

    /// <summary>Where this PC's graphics-driver maker publishes the newest driver for its hardware.</summary>
    private string? VendorUrl => Gpu?.Vendor switch
    {
        GpuVendor.Nvidia => "https://www.nvidia.com/en-us/geforce/drivers/",
        GpuVendor.Amd => "https://www.amd.com/en/support/download/drivers.html",
        GpuVendor.Intel => "https://www.intel.com/content/www/us/en/support/detect.html",
        _ => null,
    };

    public string VendorText => Gpu?.Vendor switch
    {
        GpuVendor.Nvidia => "NVIDIA DRIVERS",
        GpuVendor.Amd => "AMD DRIVERS",
        GpuVendor.Intel => "INTEL DRIVERS",
        _ => "",
    };

    // NVIDIA gets a one-click install of its own below, so it does not need this line.
    public bool HasVendor => VendorUrl != null && !IsNvidia;

    // --- NVIDIA, installed by Drarimex --------------------------------------

    public bool IsNvidia => Gpu?.Vendor == GpuVendor.Nvidia;

    /// <summary>
    /// Null when there is no card or its version yields no release; StepFor and the status texts
    /// then treat the installed driver as unknown.
    /// </summary>
    private string? Installed => _installedNow ?? NvidiaDriver.Release(Gpu?.DriverVersion);

    private string _nvidiaStatus = "";
    public string NvidiaStatus { get => _nvidiaStatus; private set => Set(ref _nvidiaStatus, value); }

    public string? NvidiaResult { get => _nvidiaResult; private set { Set(ref _nvidiaResult, value); Raise(nameof(HasNvidiaResult)); } }
    public bool HasNvidiaResult => NvidiaResult != null;

    /// <summary>
    /// Step is Current whenever no answer with a release exists, so the button stays disabled until
    /// a check succeeds.
    /// </summary>
    public bool CanUpdateNvidia => !_nvidiaBusy && Step != NvidiaStep.Current;

    /// <summary>
    /// Example captions: "UPDATE TO 560.94", or "SWITCH TO STUDIO 560.94" when only the kind
    /// differs.
    /// </summary>
    public string NvidiaUpdateText => _check?.Latest is not { } latest ? "UPDATE"
        : Step != NvidiaStep.ChangeKind ? "UPDATE TO " + latest.Version
        : "SWITCH TO " + (latest.Studio ? "STUDIO" : "GAME READY") + " " + latest.Version;

    /// <summary>Whether the installed driver is Studio, when Drarimex installed it and it is still the one in use.</summary>
    private bool? InstalledStudio => _settings.Current.NvidiaInstalledVersion is { } version && version == Installed
        ? _settings.Current.NvidiaInstalledStudio
        : null;

    /// <summary>
    /// NvidiaCatalog makes the decision from the newest release, its kind, and what is installed.
    /// </summary>
    private NvidiaStep Step => _check?.Latest is { } latest
        ? NvidiaCatalog.StepFor(latest.Version, latest.Studio, Installed, InstalledStudio)
        : NvidiaStep.Current;

    public bool CanChangeKind => !_installing;

    /// <summary>Whether the player asked for Studio drivers rather than Game Ready.</summary>
    public bool NvidiaStudio
    {
        get => _settings.Current.NvidiaStudio;
        set
        {
            // The kind cannot change during an install, because UpdateNvidiaAsync only installs a
            // release whose kind matches this setting.
            if (value == NvidiaStudio || _installing) return;
            _settings.Save(_settings.Current with { NvidiaStudio = value });
            KindChanged();
        }
    }

    /// <summary>Follow the player's sidebar toggle without looping through the settings.</summary>
    public void FollowSide(bool creative)
    {
        // Returning early when the value already matches keeps a toggle echoed back from the
        // settings from saving and checking again.
        if (_installing || creative == NvidiaStudio) return;
        _settings.Save(_settings.Current with { NvidiaStudio = creative });
        KindChanged();
    }

    private void KindChanged()
    {
        // The other kind's answer is now wrong.
        _check = null;
        // Raises the properties that depend on the kind or on _check, which was just cleared.
        foreach (var p in new[] { nameof(NvidiaStudio), nameof(StudioText), nameof(CanUpdateNvidia), nameof(NvidiaUpdateText) })
            Raise(p);
        CommandManager.InvalidateRequerySuggested();
        // Fire-and-forget; if a check is already running, CheckNvidiaAsync sets _recheck and the
        // running loop asks again for the new kind.
        if (IsNvidia) CheckNvidiaAsync();
    }

    public string StudioText => NvidiaStudio
        ? "Studio drivers: tested for Blender, Adobe, Rhino and other creative apps, released a little after Game Ready. Games run the same. The Studio uses these."
        : "Game Ready drivers: out first, with fixes for new games. The Arena uses these. Turn on Studio if creative apps matter more to you.";

    public void EnsureChecked()
    {
        // Skips non-NVIDIA cards, and skips while a check or an install is running.
        if (!_nvidiaChecked && !_nvidiaBusy && IsNvidia) CheckNvidiaAsync();
    }

    public (bool?, string) Readiness
    {
        get
        {
            if (!IsNvidia) return (null, Gpu is null ? "Not scanned yet" : "Kept current by Windows Update");
            string kind = NvidiaStudio ? "Studio" : "Game Ready";
            // The first item is null when the state is not known yet, false when an action is
            // offered, and true when current. The order matters: a missing answer, a reported
            // problem and an answer without a release are matched before any step is read.
            return (Step, _check) switch
            {
                (_, null) => (null, "Asking NVIDIA…"),
                (_, { Problem: not null } or { Latest: null }) => (null, "NVIDIA had no answer"),
                (NvidiaStep.Update, { Latest: { } latest }) => (false, $"{kind} {latest.Version} is out"),
                (NvidiaStep.ChangeKind, { Latest: { } latest }) => (false, $"Switch to {kind} {latest.Version}"),
                _ => (true, $"{kind} {Installed}, the newest"),
            };
        }
    }

    public ICommand NvidiaUpdateCommand { get; }

    private void NvidiaBusy(bool busy)
    {
        _nvidiaBusy = busy;
        Raise(nameof(CanUpdateNvidia));
        CommandManager.InvalidateRequerySuggested();
    }

    private async Task UpdateNvidiaAsync()
    {
        var release = _check?.Latest;
        // An answer for the other kind is ignored, since the setting may have changed after the
        // check.
        if (release is null || release.Studio != NvidiaStudio) return;

        // Read before installing, because setting _installedNow afterwards changes what Step
        // returns.
        bool switching = Step == NvidiaStep.ChangeKind;
        _installing = true;
        Raise(nameof(CanChangeKind));
        NvidiaBusy(true);
        NvidiaResult = null;
        try
        {
            // Progress created here reports back on the UI thread. Fractions below 1 show the
            // download, with 0.42 shown as 42 percent, and 1 switches to the install message.
            var progress = new Progress<double>(f => NvidiaStatus = f < 1 ? $"{(switching ? "Switching" : "Updating")}: downloading {release.Title} from NVIDIA… {f:P0}"
                : "Installing… Windows asks for permission once. The screen may go black a few times; close games first.");
            var status = new Progress<string>(s => NvidiaStatus = s);

            var result = await _nvidia.InstallAsync(release, progress, status);
            NvidiaResult = result.Message;
            if (result.NowInstalled is { } now)
            {
                _installedNow = now;
                // The kind is only saved when the installer reports exactly the offered release,
                // so InstalledStudio never vouches for a driver Drarimex did not install.
                if (now == release.Version)
                    _settings.Save(_settings.Current with { NvidiaInstalledVersion = now, NvidiaInstalledStudio = release.Studio });
            }
        }
        finally
        {
            // Runs even when the install throws; the GpuDetail refresh and the recheck below run
            // only on success.
            _installing = false;
            Raise(nameof(CanChangeKind));
            NvidiaBusy(false);
        }

        Raise(nameof(GpuDetail));
        // Checks again now that Installed reflects the new release, so the status reads up to
        // date.
        await CheckNvidiaAsync();
    }

    public ICommand NvidiaCheckCommand { get; }

    public async Task<NvidiaRelease?> CheckNvidiaAsync()
    {
        // Returns without marking anything checked, so a card recognised later is still checked by
        // Open.
        if (Gpu is not { Vendor: GpuVendor.Nvidia } gpu) return null;

        // A request during a check asks the running loop to repeat. During an install no repeat is
        // queued, because UpdateNvidiaAsync checks afterwards anyway.
        if (_nvidiaBusy) { _recheck = !_installing; return null; }
        NvidiaBusy(true);

        try
        {
            // A change of kind while NVIDIA was being asked makes the answer stale: ask again.
            bool studio;
            // Each pass clears _recheck before awaiting; the loop repeats if another request
            // arrived or the kind changed while NVIDIA was being asked.
            do
            {
                _recheck = false;
                studio = NvidiaStudio;
                NvidiaStatus = "Asking NVIDIA for the newest " + (studio ? "Studio" : "Game Ready") + " driver for this card…";
                _check = await _nvidia.CheckAsync(gpu.Name, Installed, studio);
            }
            while (_recheck || studio != NvidiaStudio);

            string kind = studio ? "Studio" : "Game Ready";
            string other = studio ? "Game Ready" : "Studio";

            // A reported problem wins over any release. The ChangeKind case is split by whether
            // NVIDIA's release is newer than the installed one.
            NvidiaStatus = _check is { Problem: { } problem } ? problem
                : _check is { Latest: { } latest } ? Step switch
                {
                    NvidiaStep.Update => $"New: {latest.Name} {latest.Version}" +
                        (latest.Released is { } d ? $", released {d}" : "") + (latest.Size is { } s ? $" ({s})" : "") +
                        ". You have " + (Installed ?? "an older driver") +
                        ". One click downloads it from NVIDIA, checks NVIDIA's signature and installs it quietly, after a restore point.",
                    NvidiaStep.ChangeKind when NvidiaCatalog.IsNewer(latest.Version, Installed) =>
                        $"Your driver {Installed} is {other}. One click switches to {latest.Name} {latest.Version}" +
                        (latest.Size is { } sz ? $" ({sz})" : "") + ", downloaded from NVIDIA and checked for NVIDIA's signature, after a restore point.",
                    NvidiaStep.ChangeKind => $"NVIDIA's newest {kind} driver is {latest.Version}, a little older than your {Installed}: {kind} drivers come out after Game Ready. " +
                        $"One click switches to it with a clean install, after a restore point. NVIDIA Control Panel settings go back to their defaults.",
                    _ when latest.Version == Installed => $"Up to date: {Installed} is NVIDIA's newest {kind} driver for this card.",
                    _ => $"Up to date: {Installed} is newer than NVIDIA's listed {kind} driver ({latest.Version}), so it stays.",
                }
                : "NVIDIA had no answer for this card.";
            // Returns a release only when it is an update of the same kind; a switch of kind
            // returns null.
            return Step == NvidiaStep.Update ? _check!.Latest : null;
        }
        finally
        {
            // Set even when the check throws, so Open and EnsureChecked do not retry on their own;
            // NvidiaCheckCommand can still ask again.
            _nvidiaChecked = true;
            Raise(nameof(NvidiaUpdateText));
            NvidiaBusy(false);
        }
    }

    public void Open()
    {
        // The profile may have changed since the screen was last shown, so the card properties are
        // raised again on every open.
        foreach (var p in new[] { nameof(GpuTitle), nameof(GpuDetail), nameof(VendorText), nameof(HasVendor), nameof(IsNvidia), nameof(NvidiaStudio), nameof(StudioText) }) Raise(p);
        if (!_nvidiaChecked && IsNvidia) CheckNvidiaAsync();
        // Both calls are fire-and-forget; each method handles its own busy state.
        if (!_searched && !_busy) SearchAsync();
    }

    private void Busy(bool busy)
    {
        _busy = busy;
        CommandManager.InvalidateRequerySuggested();
    }

    private async Task SearchAsync()
    {
        Busy(true);
        Status = "Asking Windows Update what it has for this PC… This can take a minute.";
        try
        {
            var found = await _drivers.SearchAsync();
            // Cleared only after the answer arrives, so the old list stays visible during the
            // search and is kept if the search fails.
            Updates.Clear();
            // Each item starts ticked and requeries the commands when its tick changes.
            foreach (var d in found) Updates.Add(new DriverItem(d, () => CommandManager.InvalidateRequerySuggested()));
            Status = found.Count == 0
                ? "Up to date: Windows Update has no newer drivers for this PC."
                : $"{(found.Count == 1 ? "One driver" : $"{found.Count} drivers")} from Windows Update. Each is signed by Microsoft and made for a device in this PC. Choose which to install.";
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or InvalidOperationException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        {
            // Only these three exception types are shown as a status; any other exception
            // propagates after the finally block.
            Status = $"Windows Update didn't answer: {ex.Message} Check the internet connection, or Settings › Windows Update.";
        }
        finally
        {
            _searched = true;
            Raise(nameof(SearchText));
            Raise(nameof(HasUpdates));
            Busy(false);
        }
    }

    private async Task InstallAsync()
    {
        // A snapshot of the ticked items is taken before the screen goes busy.
        var chosen = Updates.Where(u => u.IsChosen).ToList();
        Busy(true);
        Result = null;
        Status = $"Installing {(chosen.Count == 1 ? "1 driver" : $"{chosen.Count} drivers")}… Windows asks for permission, then downloads and installs. Graphics drivers take a few minutes; the screen may flicker.";
        try
        {
            // There is no catch here, so a failure skips the search below.
            var r = await _drivers.InstallAsync(chosen.Select(u => u.Id).ToList());
            Result = r.Summary;
        }
        finally
        {
            Busy(false);
        }
        // Searches again so that installed updates drop out of the list.
        await SearchAsync();
    }
}

/// <summary>One driver offered by Windows Update, with a tick box.</summary>
public sealed class DriverItem : ObservableObject
{
    private readonly DriverUpdate _update;
    private readonly Action _changed;

    public DriverItem(DriverUpdate update, Action changed)
    {
        _update = update;
        _changed = changed;
        // Sets the field directly so that construction does not call _changed.
        _chosen = true;
    }

    public string Id => _update.Id;
    public string Kind => _update.Kind.ToUpperInvariant();
    /// <summary>
    /// Uses the model when Windows Update gives one, otherwise the update's title.
    /// </summary>
    public string Title => string.IsNullOrWhiteSpace(_update.Model) ? _update.Title : _update.Model;

    /// <summary>
    /// Joins only the non-empty parts, for example "Maker · dated 3 Mar 2024 · 12 MB".
    /// </summary>
    public string Detail => string.Join(" · ",
        new[] { _update.Manufacturer, _update.Date is { } d ? $"dated {d:d MMM yyyy}" : "", _update.Bytes > 0 ? Format.Bytes(_update.Bytes) : "" }
            .Where(s => s.Length > 0));

    private bool _chosen;
    public bool IsChosen
    {
        get => _chosen;
        set
        {
            Set(ref _chosen, value);
            // Called on every assignment, even one that leaves the value unchanged, so the install
            // button re-evaluates each time.
            _changed();
        }
    }

    public string ChooseName => $"Install {Title}";
}
