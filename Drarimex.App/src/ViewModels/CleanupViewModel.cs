/*
 * Runs the Clean up page as a small state machine over CleanupStage: NotMeasured, Measuring,
 * Ready, Confirming, Cleaning and Done. MeasureAsync fills Items from the cleaner's estimates;
 * each CleanupItem calls back into OnSelectionChanged when toggled, which refreshes the totals and
 * labels. CleanCommand only moves to Confirming, and ConfirmCommand runs CleanAsync, which deletes
 * the chosen categories, optionally empties the Recycle Bin, records a restore point, re-measures
 * and then calls the afterClean callback. Every command's CanExecute reads Stage, so the Stage
 * setter asks WPF to requery commands whenever it changes.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Drarimex.Core.Cleanup;
using Drarimex.Core.Restore;
using Drarimex.App.Platform;

namespace Drarimex.App.ViewModels;

/// <summary>
/// Drives the Clean up page: measure every category, let the user choose what to remove, confirm, and
/// then delete. Nothing is removed until the second step, and files in use are reported and left in
/// place rather than treated as failures.
/// </summary>
public sealed class CleanupViewModel : ObservableObject
{
    private readonly AppServices _services;
    /// <summary>
    /// Callback awaited after a successful clean up, once the page has been re-measured.
    /// </summary>
    private readonly Func<Task> _afterClean;
    private CleanupStage _stage;

    public CleanupViewModel(AppServices services, Func<Task> afterClean)
    {
        _services = services;
        _afterClean = afterClean;

        // Measuring is blocked while a measure or clean is already running, so two runs never
        // overlap on Items.
        MeasureCommand = new AsyncCommand(MeasureAsync,
            () => Stage is not (CleanupStage.Measuring or CleanupStage.Cleaning));

        // Enabled in Ready or Done only when the selection holds at least one byte; nothing is
        // deleted until ConfirmCommand.
        CleanCommand = new RelayCommand(
            () => Stage = CleanupStage.Confirming,
            () => Stage is CleanupStage.Ready or CleanupStage.Done && SelectedBytes > 0);

        ConfirmCommand = new AsyncCommand(CleanAsync, () => Stage == CleanupStage.Confirming);

        CancelCommand = new RelayCommand(() => Stage = CleanupStage.Ready,
            () => Stage == CleanupStage.Confirming);

        SelectAllCommand = new RelayCommand(() =>
        {
            // Toggles: if every non-empty item is already selected this clears them all, otherwise
            // it selects them all; empty items are never touched.
            var target = !AllSelected;
            foreach (var item in Items.Where(i => i.Bytes > 0)) item.IsSelected = target;
        }, () => Stage is CleanupStage.Ready or CleanupStage.Done && Items.Any(i => i.Bytes > 0));

        Leftovers = new LeftoversViewModel(services);
    }

    public LeftoversViewModel Leftovers { get; }

    public ObservableCollection<CleanupItem> Items { get; } = [];

    public ICommand MeasureCommand { get; }
    public ICommand CleanCommand { get; }
    public ICommand ConfirmCommand { get; }
    public ICommand SelectAllCommand { get; }
    private bool AllSelected => Items.Where(i => i.Bytes > 0).All(i => i.IsSelected);
    public string SelectAllLabel => Items.Count > 0 && AllSelected ? "CLEAR ALL" : "SELECT ALL";

    public ICommand CancelCommand { get; }

    public CleanupStage Stage
    {
        get => _stage;
        private set
        {
            // Set returns false for an unchanged value, so repeated assignments skip the
            // notifications and requery.
            if (!Set(ref _stage, value)) return;
            Raise(nameof(IsMeasuring));
            Raise(nameof(IsConfirming));
            Raise(nameof(IsCleaning));
            Raise(nameof(IsDone));
            Raise(nameof(ShowActions));
            Raise(nameof(StatusText));
            // Command predicates depend on Stage, so WPF is told to re-evaluate CanExecute for
            // every command.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public bool IsMeasuring => Stage == CleanupStage.Measuring;
    public bool IsConfirming => Stage == CleanupStage.Confirming;
    public bool IsCleaning => Stage == CleanupStage.Cleaning;
    public bool IsDone => Stage == CleanupStage.Done;

    /// <summary>The choice list and the totals hide while a clean up is being confirmed or run.</summary>
    public bool ShowActions => Stage is not (CleanupStage.Confirming or CleanupStage.Cleaning);

    public long SelectedBytes => Items.Where(i => i.IsSelected).Sum(i => i.Bytes);

    /// <summary>
    /// Shows a dash until a measurement has finished, so a stale or zero total is not shown as
    /// real.
    /// </summary>
    public string SelectedText => Stage == CleanupStage.NotMeasured || Stage == CleanupStage.Measuring
        ? "—" : Format.Bytes(SelectedBytes);

    public string CleanLabel => "REMOVE " + Format.Bytes(SelectedBytes).ToUpperInvariant();

    private string _result = "";
    public string Result { get => _result; private set => Set(ref _result, value); }

    private string? _error;
    public string? Error { get => _error; private set { Set(ref _error, value); Raise(nameof(HasError)); } }
    public bool HasError => Error is not null;

    public string StatusText => Stage switch
    {
        CleanupStage.NotMeasured => "Not measured yet.",
        CleanupStage.Measuring => "Measuring…",
        CleanupStage.Cleaning => "Clearing…",
        CleanupStage.Done => Result,
        _ => Items.Count == 0 ? "Nothing to clear." : $"{Items.Count(i => i.IsSelected)} of {Items.Count} kinds selected"
    };

    public Task OpenAsync()
    {
        // Raised on every visit so the bin size in RecycleBinText is read fresh.
        Raise(nameof(RecycleBinText));
        // Measure only once. Re-measuring on every visit would collapse the page back to a cold state.
        return OpenCoreAsync();
    }

    private Task OpenCoreAsync() =>
        Task.WhenAll(Stage == CleanupStage.NotMeasured ? MeasureAsync() : Task.CompletedTask, Leftovers.OpenAsync());

    public TuneUpViewModel? TuneUp { get; set; }

    public SettingsViewModel? Settings { get; set; }

    public bool EmptyRecycleBin
    {
        // Reads as off when no Settings object has been attached.
        get => Settings?.Current.EmptyRecycleBin ?? false;
        set
        {
            // Saves a copy of the settings with only the flag changed; without Settings the value
            // is not kept, though the notifications still fire.
            if (Settings is { } settings) settings.Save(settings.Current with { EmptyRecycleBin = value });
            Raise(nameof(EmptyRecycleBin));
            Raise(nameof(RecycleBinText));
        }
    }

    /// <summary>Describes the Recycle Bin setting and what the bin holds right now.</summary>
    public string RecycleBinText
    {
        get
        {
            long? bytes = null;
            // A null size (the query threw or returned nothing) adds no sentence, zero says empty,
            // and a positive size adds the amount.
            try { bytes = _services.RecycleBin.Bytes(); } catch (Exception) { /* quiet */ }
            var held = bytes is > 0 ? $" It holds {Format.Bytes(bytes.Value)} right now."
                : bytes is 0 ? " It's empty right now." : "";
            return EmptyRecycleBin
                ? "On. Each clean up also empties the Recycle Bin for good." + held
                : "Off. Clean up leaves the Recycle Bin alone." + held;
        }
    }

    /// <summary>Empties the Recycle Bin when the setting asks for it, and reports what happened.</summary>
    public string EmptyBinIfChosen()
    {
        // Returns text with a leading space because CleanAsync appends it straight after its own
        // sentence; an empty result adds nothing.
        if (!EmptyRecycleBin) return "";
        try
        {
            var bytes = _services.RecycleBin.Bytes();
            // A bin already at zero bytes is left alone; an unknown (null) size still goes on to
            // Empty, and the message then omits the size.
            if (bytes is 0) return "";
            return _services.RecycleBin.Empty()
                ? " Emptied the Recycle Bin" + (bytes is > 0 ? " (" + Format.Bytes(bytes.Value) + ")" : "") + "."
                : " The Recycle Bin could not be emptied.";
        }
        catch (Exception) { return " The Recycle Bin could not be emptied."; }
        finally { Raise(nameof(RecycleBinText)); }
    }

    public async Task MeasureAsync()
    {
        Stage = CleanupStage.Measuring;
        Error = null;
        try
        {
            // Items are cleared only after the estimate returns, so a failed measure leaves the
            // previous list in place.
            var estimates = await _services.Cleaner.EstimateAsync();
            Items.Clear();
            // Recommended categories come first, each group largest first: recommended 10 MB and 2
            // MB sort before an optional 50 MB.
            foreach (var estimate in estimates.OrderByDescending(e => e.Category.SelectedByDefault)
                                              .ThenByDescending(e => e.Bytes))
            {
                Items.Add(new CleanupItem(estimate, _services.IsDemo, OnSelectionChanged));
            }
            Stage = CleanupStage.Ready;
        }
        catch (Exception ex)
        {
            Error = "Could not measure: " + ex.Message;
            Stage = CleanupStage.NotMeasured;
        }
        // Runs after success or failure so totals, labels and commands match the new Items.
        OnSelectionChanged();
    }

    private async Task CleanAsync()
    {
        // Selected items with zero bytes are left out; the ids are captured before the stage
        // changes hides the list.
        var ids = Items.Where(i => i.IsSelected && i.Bytes > 0).Select(i => i.Id).ToList();
        Stage = CleanupStage.Cleaning;
        Error = null;
        try
        {
            var result = await _services.Cleaner.CleanAsync(ids);
            // In an English culture, 1234 removed and 3 skipped reads "… from 1,234 files. 3 in
            // use were left in place.", followed by any Recycle Bin sentence.
            Result = $"Freed {Format.Bytes(result.BytesFreed)} from {result.FilesRemoved:N0} files." +
                     (result.FilesSkipped > 0 ? $" {result.FilesSkipped:N0} in use were left in place." : "")
                     + EmptyBinIfChosen();

            // The restore point is marked as not undoable; it only records what was freed and from
            // which categories.
            await _services.Store.SaveAsync(new RestorePoint
            {
                Action = "cleanup",
                Title = "Clean up" + (_services.IsDemo ? " (demo)" : ""),
                Change = $"Freed {Format.Bytes(result.BytesFreed)} · {string.Join(", ", result.Categories)}",
                CanUndo = false,
                BytesFreed = result.BytesFreed
            });

            Stage = CleanupStage.Done;
            // Re-measure so the sizes reflect what was removed, keeping the result on show.
            await MeasureAfterCleanAsync();
            await _afterClean();
        }
        catch (Exception ex)
        {
            // Any exception here, including one from the restore point or afterClean, returns the
            // page to Ready with the message, even if files were already removed.
            Error = "Clean up stopped: " + ex.Message;
            Stage = CleanupStage.Ready;
        }
    }

    private async Task MeasureAfterCleanAsync()
    {
        // MeasureAsync passes through Measuring and Ready, so Stage is set back to Done
        // afterwards, which makes StatusText show the clean up result again; this happens even if
        // the re-measure failed.
        var result = Result;
        await MeasureAsync();
        Result = result;
        Stage = CleanupStage.Done;
    }

    private void OnSelectionChanged()
    {
        Raise(nameof(SelectedBytes));
        Raise(nameof(SelectedText));
        Raise(nameof(CleanLabel));
        Raise(nameof(StatusText));
        Raise(nameof(SelectAllLabel));
        // Changing the selection after a clean up drops Done back to Ready, so the result message
        // gives way to the selection count.
        if (Stage == CleanupStage.Done) Stage = CleanupStage.Ready;
        CommandManager.InvalidateRequerySuggested();
    }
}

public sealed class CleanupItem : ObservableObject
{
    /// <summary>
    /// Callback into the owning view model, run whenever IsSelected actually changes.
    /// </summary>
    private readonly Action _changed;
    private bool _isSelected;

    public CleanupItem(CleanupEstimate estimate, bool demo, Action changed)
    {
        _changed = changed;
        Id = estimate.Category.Id;
        Name = estimate.Category.Name;
        Description = estimate.Category.Description;
        Note = estimate.Category.Note;
        Bytes = estimate.Bytes;
        Files = estimate.Files;
        Folders = estimate.Folders;

        // Preselect only what the category recommends and what actually holds something.
        _isSelected = estimate.Category.SelectedByDefault && estimate.Bytes > 0;

        // Opens only the first folder, and is disabled in demo mode or when the category has no
        // folders.
        OpenFolderCommand = new RelayCommand(() => Launcher.Open(Folders[0]), () => !demo && Folders.Count > 0);
    }

    public string Id { get; }
    public string Name { get; }
    public string Description { get; }
    public string Note { get; }
    /// <summary>
    /// Assumes Note is never null; an empty string means no note.
    /// </summary>
    public bool HasNote => Note.Length > 0;
    public long Bytes { get; }
    public int Files { get; }
    public IReadOnlyList<string> Folders { get; }
    public bool IsEmpty => Bytes == 0;

    public string SizeText => IsEmpty ? "Empty" : Format.Bytes(Bytes);
    public string FilesText => Files == 1 ? "1 file" : $"{Files:N0} files";
    public string FolderText => Folders.Count switch
    {
        0 => "",
        1 => Folders[0],
        _ => $"{Folders[0]}  and {Folders.Count - 1} more"
    };

    public ICommand OpenFolderCommand { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Set reports whether the value changed, so reassigning the same value does not
            // trigger a recount.
            if (Set(ref _isSelected, value)) _changed();
        }
    }
}
