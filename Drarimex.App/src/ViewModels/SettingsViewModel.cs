/*
 * Keeps the user's settings as one AppSettings record. Every change replaces the record with a
 * changed copy and writes it through the store. The class also runs the app's update flow.
 * CheckAsync, InstallAsync and UpdateOnStartAsync share one _busy flag that gates the commands,
 * and each ends by asking WPF to requery CanExecute. A check sets Update and stamps
 * LastUpdateCheck. Installing downloads that update, starts its installer and shuts the app down.
 * Demo mode turns off update checks and the startup switch.
 */
using System.Diagnostics;
using Drarimex.App.Platform;
using Drarimex.Core.Localization;
using Drarimex.Core.Settings;
using Drarimex.Core.Updates;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;

namespace Drarimex.App.ViewModels;

/// <summary>
/// Settings, and the app's own updates.
/// <para>Automatic checks happen at most once every 20 hours. An update is installed with the
/// button, or quietly on start for an installed copy.</para>
/// </summary>
public sealed class SettingsViewModel : ObservableObject
{
    private readonly AppSettingsStore _store;
    private readonly bool _demo;
    private AppSettings _current;
    private AvailableUpdate? _update;
    private bool _busy;
    private string? _error;
    private string _updateStatus = "";

    public SettingsViewModel(AppSettingsStore store, bool demo)
    {
        _store = store;
        _demo = demo;
        _current = store.Load();

        // CanExecute reads _busy and _demo, which raise no notifications, so the
        // InvalidateRequerySuggested calls below are what refresh the buttons.
        CheckNowCommand = new AsyncCommand(() => CheckAsync(manual: true), () => !_busy && !_demo);
        InstallCommand = new AsyncCommand(InstallAsync, () => !_busy && _update is not null);
        OpenDataFolderCommand = new RelayCommand(() => Process.Start(new ProcessStartInfo("explorer.exe", "\"" + Path.GetDirectoryName(AppSettingsStore.DefaultFile)! + "\"") { UseShellExecute = true }));

        UpdateStatus = _demo ? "Not checked in demo mode." : _current.LastUpdateCheck is { } last ? "Last checked " + Format.Ago(last) + "." : "Not checked yet.";
    }

    /// <summary>The app's version as shown in Settings, with the full three-part version on hover.</summary>
    public string VersionText => AppInfo.VersionText;
    public string VersionTooltip => "Version " + AppInfo.Version.ToString(3);

    /// <summary>How this copy of Drarimex is installed.</summary>
    public string InstallText
    {
        get
        {
            if (_demo) return "Demo mode.";
            return Install.IsInstalled
                ? "Installed for this Windows user. Uninstall from Settings › Apps like any other app."
                : "Running without installing. Install it to get a Start menu entry and updates in one click.";
        }
    }

    /// <summary>
    /// Whether this copy of Drarimex opens when Windows starts, in this user's account.
    /// <para>Demo mode leaves it alone.</para>
    /// </summary>
    public bool StartWithWindows
    {
        // The value is read live from Install each time rather than cached.
        get => !_demo && Install.StartsWithWindows;
        set
        {
            if (_demo) return;
            try { Install.StartsWithWindows = value; Error = null; }
            catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException)
            { Error = "Windows would not allow it: " + ex.Message; }
            // This is raised even after a refused write, so a bound toggle flips back to the real
            // state.
            Raise(nameof(StartWithWindows));
        }
    }

    /// <summary>Whether starting with Windows can be changed (not in demo mode).</summary>
    public bool CanChangeStartup => !_demo;

    public AppSettings Current => _current;
    public bool IsDemo => _demo;

    /// <summary>
    /// Each setter hands a copy made with `with` to Save, which stores it and raises every bound
    /// flag.
    /// </summary>
    public bool CloseToTray { get => _current.CloseToTray; set => Save(_current with { CloseToTray = value }); }
    public bool WeeklyRecap { get => _current.WeeklyRecap; set => Save(_current with { WeeklyRecap = value }); }
    public bool CheckForUpdates { get => _current.CheckForUpdates; set => Save(_current with { CheckForUpdates = value }); }

    /// <summary>Which language Drarimex is shown in. Takes effect right away, without restarting.</summary>
    public bool IsSpanish
    {
        get => _current.Language == "es";
        // The language is saved first and then applied from _current. IsEnglish is raised here because
        // Save only raises IsSpanish.
        set { Save(_current with { Language = value ? "es" : "en" }); Translator.SetLanguage(_current.Language); Raise(nameof(IsEnglish)); }
    }

    public bool IsEnglish { get => !IsSpanish; set => IsSpanish = !value; }

    /// <summary>
    /// Each read of these getters builds a new command, and each command only sets IsSpanish.
    /// </summary>
    public ICommand UseEnglishCommand => new RelayCommand(() => IsSpanish = false);
    public ICommand UseSpanishCommand => new RelayCommand(() => IsSpanish = true);

    /// <summary>The release notes shown under Settings.</summary>
    public string WhatsNew => AppInfo.WhatsNew;
    public bool HasWhatsNew => WhatsNew.Length > 0;

    public AvailableUpdate? Update
    {
        get => _update;
        // Setting Update refreshes all the text derived from it and requeries the commands, since
        // InstallCommand depends on it.
        private set { Set(ref _update, value); Raise(nameof(HasUpdate)); Raise(nameof(UpdateTitle)); Raise(nameof(UpdateNotes)); CommandManager.InvalidateRequerySuggested(); }
    }

    public bool HasUpdate => _update is not null;
    public string UpdateTitle => _update is null ? "" : "A new version of Drarimex is ready";
    public string UpdateNotes => _update?.Notes.Trim() ?? "";

    public string UpdateStatus { get => _updateStatus; private set => Set(ref _updateStatus, value); }

    public string? Error { get => _error; private set { Set(ref _error, value); Raise(nameof(HasError)); } }
    public bool HasError => _error is not null;

    public ICommand CheckNowCommand { get; }
    public ICommand InstallCommand { get; }
    public ICommand OpenDataFolderCommand { get; }

    public void Save(AppSettings settings)
    {
        // The in-memory settings change even when writing fails, so this session keeps the new
        // values and shows the error.
        _current = settings;
        try { _store.Save(settings); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Error = "Could not save settings: " + ex.Message; }
        Raise(nameof(CloseToTray));
        Raise(nameof(WeeklyRecap));
        Raise(nameof(CheckForUpdates));
        Raise(nameof(IsSpanish));
    }

    /// <summary>Ask whether there's something newer. Manual checks always answer; automatic ones wait 20 hours.</summary>
    public async Task CheckAsync(bool manual = false)
    {
        if (_demo || _busy) return;
        // An automatic check stops here when checks are off or the last one was under 20 hours
        // ago. For example, 19 hours returns and 21 hours goes on. Manual checks skip both tests.
        if (!manual && (!_current.CheckForUpdates || _current.LastUpdateCheck is { } last && DateTimeOffset.Now - last < TimeSpan.FromHours(20))) return;

        _busy = true;
        Error = null;
        UpdateStatus = "Checking…";
        try
        {
            var found = await Updater.CheckAsync();
            Update = found;
            // The time is stamped only after a successful request, so a failed one doesn't push
            // back the next automatic check.
            Save(_current with { LastUpdateCheck = DateTimeOffset.Now });
            UpdateStatus = found is null ? "Up to date. Checked " + Format.Ago(DateTimeOffset.Now) + "." : UpdateTitle + ".";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        { UpdateStatus = "Couldn't check right now. Drarimex will try again later."; }
        finally { _busy = false; CommandManager.InvalidateRequerySuggested(); }
    }

    /// <summary>
    /// Bring an installed copy up to date by itself, once per version, quietly: no window
    /// to approve, no download to click. <paramref name="quiet"/> says the app isn't busy
    /// any more (nothing recording or converting), and it's asked twice — once before the
    /// download and once before letting go, since a few seconds passed in between.
    /// <para>The installer replaces this file while closing us, then opens Drarimex again,
    /// in the tray when <paramref name="reopenInTray"/> says so. Returns false when there was
    /// nothing to do or anything went wrong: the app carries on.</para>
    /// </summary>
    public async Task<bool> UpdateOnStartAsync(Func<bool> quiet, bool reopenInTray)
    {
        if (_demo || !Install.IsInstalled) return false;

        // An automatic check: it keeps the 20-hour wait and the CheckForUpdates setting. A failed
        // check catches its error and leaves Update as it was.
        await CheckAsync();
        var update = Update;
        if (update is null || !quiet()) return false;

        var version = update.Version.ToString(3);
        if (_current.AutoUpdateTried == version) return false;   // a failed download shouldn't loop the same version every start

        _busy = true;
        try
        {
            UpdateStatus = "Updating Drarimex…";
            var path = await Updater.DownloadAsync(update);

            if (!quiet())   // came back while downloading: put this off until the next start
            {
                UpdateStatus = UpdateTitle + ".";
                return false;
            }

            // The version is recorded before the installer starts, so a later start skips this
            // version but still tries any newer one.
            Save(_current with { AutoUpdateTried = version });
            Updater.RunInstaller(path, true, true, reopenInTray);
            // Shutting down right after the installer starts lets it replace the running file, and
            // true tells the caller the app is closing.
            Application.Current.Shutdown();
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or InvalidDataException or System.ComponentModel.Win32Exception)
        {
            // A failed download counts as tried too, so the same version isn't fetched every start.
            Save(_current with { AutoUpdateTried = version });
            UpdateStatus = UpdateTitle + ".";
            return false;
        }
        finally { _busy = false; CommandManager.InvalidateRequerySuggested(); }
    }

    /// <summary>
    /// Download what was found and run its installer.
    /// <para>This copy closes and the installer takes over, replacing the file we're running from.</para>
    /// </summary>
    private async Task InstallAsync()
    {
        // The update is read once, so the same one is used for the null check and for the
        // download.
        var update = _update;
        if (update is null) return;

        _busy = true;
        Error = null;
        try
        {
            // Progress<T> posts reports to the context it was created on, so the status can be set
            // directly. p is a fraction, so 0.42 shows as 42%.
            var progress = new Progress<double>(p => UpdateStatus = $"Downloading the new version… {p:P0}");
            var path = await Updater.DownloadAsync(update, progress);

            UpdateStatus = "Installing. Drarimex will close and open again in a moment.";
            // This passes whether the copy is installed, and false for both flags that the quiet
            // start-up path sets differently.
            Updater.RunInstaller(path, Install.IsInstalled, false, false);
            Application.Current.Shutdown();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or InvalidDataException or System.ComponentModel.Win32Exception)
        {
            // Update stays set after a failure, so the install button comes back once _busy
            // clears.
            Error = "The update did not install: " + ex.Message;
            UpdateStatus = UpdateTitle + ".";
        }
        finally { _busy = false; CommandManager.InvalidateRequerySuggested(); }
    }
}
