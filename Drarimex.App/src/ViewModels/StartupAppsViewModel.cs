/*
 * Backs the start-up apps page. Start-up rows are listed most-deferrable first. Flipping a row's
 * switch changes the entry through StartupAppFix and hands the returned restore point to the page,
 * which chains the saves one after another, then updates the page's error line and summary.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Drarimex.App.Platform;
using Drarimex.Core.Audit;
using Drarimex.Core.Restore;
using Drarimex.Core.Startup;

namespace Drarimex.App.ViewModels;

/// <summary>
/// Holds the start-up list page: the rows, one error line shared by all rows, and the chain of
/// pending restore-point saves.
/// </summary>
public sealed class StartupAppsViewModel : ObservableObject
{
    AppServices _services;
    public StartupAppsViewModel(AppServices services) { _services = services; Items = new(); _saving = Task.CompletedTask; }
    public ObservableCollection<StartupItem> Items { get; }

    /// <summary>
    /// Rows write this too, so a failed switch on any row shows on the page; setting null clears
    /// it, and HasError follows.
    /// </summary>
    string _error; public string Error { get => _error; internal set { Set(ref _error, value); Raise(nameof(HasError)); } }
    public bool HasError => Error != null;

    /// <summary>
    /// Worked example: five rows with three on, one of them CanWait, read "3 start with Windows · 2
    /// turned off · 1 could wait until you open it"; the turned-off part is dropped when nothing is
    /// off.
    /// </summary>
    public string Summary
    {
        get
        {
            int on = Items.Count(i => i.IsOn), off = Items.Count - on;
            int canWait = Items.Count(i => i.IsOn && i.Advice == StartupAdvice.CanWait);
            var text = $"{on} start with Windows" + (off > 0 ? $" · {off} turned off" : "");
            return canWait > 0 ? text + $" · {canWait} could wait until you open {(canWait == 1 ? "it" : "them")}" : text;
        }
    }

    public void Open()
    {
        Error = null; Items.Clear();
        try
        {
            // Rows are ranked by advice: CanWait first, then Keep, then everything else. Within a
            // rank they are sorted by name, ignoring case, so the apps most worth deferring head
            // the list.
            var rows = _services.StartupApps.List()
                .OrderBy(e => StartupAdviceBook.For(e.ExePath).Advice switch
                {
                    StartupAdvice.CanWait => 0, StartupAdvice.Keep => 1, _ => 2,
                }).ThenBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase);
            foreach (var r in rows) Items.Add(new StartupItem(r, this, _services));
        }
        catch (Exception ex) { Error = "Could not read the start-up list: " + ex.Message; }
        // Raised after a failure as well, so the summary matches the cleared list.
        Raise(nameof(Summary));
    }

    // The row saves its own restore point after a change. They are
    // serialised so two quick changes cannot interleave.
    Task _saving;
    internal void Changed() => Raise(nameof(Summary));

    /// <summary>
    /// Each save is chained onto the previous one with ContinueWith, which runs whether the earlier
    /// save succeeded or faulted. Unwrap makes _saving track the inner save rather than the
    /// scheduling step, so the next save waits for the real write to finish.
    /// </summary>
    internal void Save(RestorePoint point)
    {
        _saving = _saving.ContinueWith(_ => _services.Store.SaveAsync(point), TaskScheduler.Default).Unwrap();
        // A save that fails is shown on the page, since the change then has nothing to undo it by.
        _saving.ContinueWith(t => Error = "The change was made, but its restore point couldn't be saved: " + t.Exception!.GetBaseException().Message,
            CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.FromCurrentSynchronizationContext());
    }
}

/// <summary>
/// One start-up entry shown as a row with a switch; it keeps its own copy of the entry and replaces
/// it after each successful change.
/// </summary>
public sealed class StartupItem : ObservableObject
{
    readonly StartupAppsViewModel _page;
    readonly AppServices _services;
    StartupEntry _entry;
    bool _busy;

    public StartupItem(StartupEntry entry, StartupAppsViewModel page, AppServices services)
    {
        _entry = entry; _page = page; _services = services;
        (Advice, Note) = StartupAdviceBook.For(entry.ExePath);
        // RunningBytes yields a long only when the program is running; otherwise the row says it
        // is not running.
        var mem = services.StartupApps.RunningBytes(entry.ExePath);
        Running = mem is long bytes ? "Running now · " + Format.Bytes(bytes) : "Not running now";
    }

    public string Name => _entry.Name;
    public string SwitchName => "Start " + _entry.Name + " with Windows";
    /// <summary>
    /// Falls back from the description to the executable path, then to the raw command, then to
    /// empty.
    /// </summary>
    public string Description => _entry.Description ?? _entry.ExePath ?? _entry.Command ?? "";
    public StartupAdvice Advice { get; }
    public string Note { get; }
    public bool HasNote => Note != null;
    public string Running { get; }
    /// <summary>
    /// Example: a CanWait entry for all users reads "CAN WAIT  ·  ALL USERS". An untagged
    /// machine-scope entry would start with the separator, which Trim strips to leave "ALL USERS".
    /// An untagged user-scope entry becomes empty.
    /// </summary>
    public string Tag => ((Advice switch
    {
        StartupAdvice.Essential => "ESSENTIAL",
        StartupAdvice.Keep => "KEEP ON",
        StartupAdvice.CanWait => "CAN WAIT",
        _ => "",
    }) + (_entry.Scope == StartupScope.AllUsers ? "  ·  ALL USERS" : "")).Trim(' ', '·');
    public bool IsEssential => Advice == StartupAdvice.Essential;

    public bool IsOn
    {
        get => _entry.Enabled;
        set
        {
            // _busy blocks a nested write while a change is in progress.
            if (value == _entry.Enabled || _busy) return;
            _busy = true;
            try
            {
                // The change is applied first and returns the restore point describing it. Only
                // after it succeeds is the point queued and the local entry flipped, so a failure
                // leaves the entry in its old state.
                var point = StartupAppFix.Change(_services.StartupApps, _entry, value);
                _page.Save(point);
                _entry = _entry with { Enabled = value };
                _page.Error = null;
            }
            catch (UnauthorizedAccessException)
            {
                _page.Error = Name + " starts for every user of this PC, so Windows needs administrator rights to change it. Turn it off in Task Manager › Startup apps.";
            }
            catch (Exception ex) { _page.Error = "Could not change " + Name + ": " + ex.Message; }
            finally { _busy = false; }
            // Raised on success and on failure alike, so after a failure the bound switch re-reads
            // the unchanged entry and snaps back.
            Raise(nameof(IsOn));
            _page.Changed();
        }
    }
}
