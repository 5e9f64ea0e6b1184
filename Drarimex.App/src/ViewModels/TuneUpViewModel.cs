/*
 * Runs a weekly clean-and-scan in the app process and keeps its state in a JSON file; demo runs
 * use a per-process temp file instead. A 30-minute timer, a single delayed check three minutes
 * after construction, and turning the switch on all call RunIfDueAsync. RunIfDueAsync does nothing
 * unless a run is due and the PC is quiet. Otherwise it cleans the default categories that have
 * something to free and records a restore point. It then rescans the overview, counts the findings
 * this run introduced, saves the summary and raises Done.
 */
using System.Windows;
using System.Windows.Threading;
using Drarimex.Core.Cleanup;
using Drarimex.Core.Restore;

namespace Drarimex.App.ViewModels;

/// <summary>
/// Weekly tune-up: the same Clean up every week, a scan, and one plain-English
/// line of what happened. Off by default; runs inside the app process, only
/// when no game and no creative app is open.
/// </summary>
public sealed class TuneUpViewModel : ObservableObject
{
    private readonly AppServices _services;
    private readonly OverviewViewModel _overview;
    private readonly TuneUpStore _store;
    /// <summary>
    /// Replaced whole through Save with record copies and never changed in place, so Enabled and
    /// Text always read one consistent snapshot.
    /// </summary>
    private TuneUpState _state;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMinutes(30) };
    /// <summary>
    /// Set before the first await, so a timer tick or switch change arriving mid-run returns at
    /// once instead of starting a second tune-up.
    /// </summary>
    private bool _running;

    /// <summary>Set by the shell: true while a creative app is open.</summary>
    public Func<bool> CreativeAppOpen { get; set; } = () => false;

    public TuneUpViewModel(AppServices services, OverviewViewModel overview)
    {
        _services = services;
        _overview = overview;
        _store = new TuneUpStore(services.IsDemo
            ? Path.Combine(Path.GetTempPath(), $"Drarimex-demo-{Environment.ProcessId}", "tune-up.json")
            : TuneUpStore.DefaultFile);
        _state = _store.Load();

        // The interval only bounds how soon after becoming due a run can begin; IsDue decides
        // whether it is due.
        _timer.Tick += async (_, _) => await RunIfDueAsync();
        _timer.Start();
        // First check shortly after opening, never while still starting up.
        Dispatcher.CurrentDispatcher.InvokeAsync(async () =>
        {
            await Task.Delay(TimeSpan.FromMinutes(3));
            await RunIfDueAsync();
        });
    }

    /// <summary>Fires with the summary line after each run.</summary>
    public event Action<string>? Done;

    public bool Enabled
    {
        get => _state.Enabled;
        set
        {
            // Fire-and-forget: the run still returns early if one is already going or the PC is
            // busy.
            Save(_state with { Enabled = value });
            if (value) _ = RunIfDueAsync();
        }
    }

    public string Text => _state.Enabled
        ? _state.LastRun is { } last
            ? $"Every week. Last run {Format.Ago(last).ToLowerInvariant()}: {_state.LastSummary}."
            : "Every week. The first run is a few minutes from now."
        : "Off. Turn on to run Clean up's usual choices and a health check every week, at a moment when no game or creative app is open.";

    private void Save(TuneUpState state)
    {
        _state = state;
        // A failed write is ignored: the in-memory state and the UI still change, but the value
        // may not survive a restart.
        try { _store.Save(state); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
        Raise(nameof(Enabled)); Raise(nameof(Text));
    }

    /// <summary>No game, no work mode and no creative app open: the only safe moment.</summary>
    private bool Quiet => _services.Sessions.Playing is null && !CreativeAppOpen() && _services.WorkModes.Session is null;

    public async Task RunIfDueAsync()
    {
        if (_running || !_state.IsDue(DateTimeOffset.Now) || !Quiet) return;
        _running = true;
        try
        {
            // What is already flagged, so the summary counts only what this run
            // introduced, not what was there before.
            var before = _overview.Findings.Select(f => f.Title).ToHashSet();

            var estimates = await _services.Cleaner.EstimateAsync();
            // With no such category there is no clean and no restore point, and freed stays 0.
            var ids = estimates.Where(e => e.Category.SelectedByDefault && e.Bytes > 0).Select(e => e.Category.Id).ToList();
            long freed = 0;
            if (ids.Count > 0)
            {
                var result = await _services.Cleaner.CleanAsync(ids);
                freed = result.BytesFreed;
                await _services.Store.SaveAsync(new RestorePoint
                {
                    Action = "cleanup", Title = "Weekly tune-up",
                    Change = "Freed " + Format.Bytes(result.BytesFreed) + " · " + string.Join(", ", result.Categories),
                    CanUndo = false, BytesFreed = result.BytesFreed
                });
            }

            await _overview.ScanAsync();
            var issues = _overview.Findings.Count(f => !before.Contains(f.Title));
            var line = TuneUpState.Summary(freed, issues);
            // LastRun changes only after a full run; a caught failure leaves the run due, so a
            // later tick retries.
            Save(_state with { LastRun = DateTimeOffset.Now, LastSummary = line });
            Done?.Invoke(line);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException) { }
        finally { _running = false; }
    }
}
