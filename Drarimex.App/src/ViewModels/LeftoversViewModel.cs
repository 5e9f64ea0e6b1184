/*
 * Drives the leftovers page: FindAsync asks the leftover service for what remains, groups the
 * results by kind into LeftoverGroup rows of LeftoverItem tick boxes, and hands every group and
 * item the same Changed callback so page-wide counts, labels and status refresh whenever a tick
 * changes. Removing takes two steps: RemoveCommand only opens the confirmation, and ConfirmCommand
 * runs RemoveAsync. RemoveAsync deletes the ticked items, saves a restore point that cannot be
 * undone, then searches again while keeping its result message. The _searching, _removing and
 * _confirming flags decide which commands are enabled.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows.Input;
using Drarimex.App.Platform;
using Drarimex.Core.Cleanup;
using Drarimex.Core.Restore;

namespace Drarimex.App.ViewModels;

/// <summary>
/// What tools like Rhino, ZBrush, Blender and Unreal leave behind after you remove them.
/// Finding them is free and changes nothing; <c>Remove</c> only deletes what is ticked.
/// </summary>
public sealed class LeftoversViewModel : ObservableObject
{
    private readonly AppServices _services;

    private bool _searching;
    private bool _confirming;
    private bool _removing;
    private bool _searched;
    private string? _error;

    public LeftoversViewModel(AppServices services)
    {
        _services = services;

        // Finding is blocked while a search or removal runs, so a new search never replaces Groups
        // in the middle of one.
        FindCommand = new AsyncCommand(FindAsync, () => !_searching && !_removing);
        // Nothing is deleted here; the only effect is opening the confirmation, which
        // ConfirmCommand then needs before it can run.
        RemoveCommand = new RelayCommand(() => IsConfirming = true, () => SelectedCount > 0 && !_removing);
        ConfirmCommand = new AsyncCommand(RemoveAsync, () => IsConfirming);
        CancelCommand = new RelayCommand(() => IsConfirming = false);
    }

    public ObservableCollection<LeftoverGroup> Groups { get; } = new();

    public ICommand FindCommand { get; }
    public ICommand RemoveCommand { get; }
    public ICommand ConfirmCommand { get; }
    public ICommand CancelCommand { get; }

    public bool IsSearching
    {
        get => _searching;
        private set
        {
            Set(ref _searching, value);
            Raise(nameof(Status));
        }
    }

    public bool IsConfirming
    {
        get => _confirming;
        private set
        {
            Set(ref _confirming, value);
            Raise(nameof(ShowActions));
            // Asks WPF to re-query CanExecute, so ConfirmCommand and the other buttons update as
            // soon as the confirmation opens or closes.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public bool ShowActions => !IsConfirming;
    public bool HasGroups => Groups.Count > 0;

    private string _result = "";
    public string Result
    {
        get => _result;
        private set => Set(ref _result, value);
    }

    public string? Error
    {
        get => _error;
        private set
        {
            Set(ref _error, value);
            Raise(nameof(HasError));
        }
    }

    public bool HasError => Error is not null;

    /// <summary>
    /// Recomputed on every read, so each count, size and label below walks every item of every
    /// group; nothing is cached.
    /// </summary>
    private IEnumerable<LeftoverItem> All => Groups.SelectMany(g => g.Items);

    public int SelectedCount => All.Count(i => i.IsSelected);

    public long SelectedBytes => All.Where(i => i.IsSelected).Sum(i => i.Bytes);

    public string RemoveLabel => SelectedCount == 0
        ? "REMOVE SELECTED"
        : $"REMOVE {SelectedCount} · {Format.Bytes(SelectedBytes).ToUpperInvariant()}";

    public string ConfirmText
    {
        get
        {
            // Ticked items whose kind is Permanent are counted as Unreal's cache and all other
            // ticked items as recycled; for example, 5 ticked with 2 permanent gives "3 files go
            // to the Recycle Bin, where you can still restore them. Unreal's cache is deleted
            // outright; Unreal rebuilds it."
            var unreal = All.Where(i => i.IsSelected && i.Leftover.Kind.Permanent).ToList();
            var recycled = SelectedCount - unreal.Count;

            var parts = new List<string>();
            if (recycled > 0)
                parts.Add($"{recycled} {(recycled == 1 ? "file goes" : "files go")} to the Recycle Bin, where you can still restore {(recycled == 1 ? "it" : "them")}");
            if (unreal.Count > 0)
                parts.Add("Unreal's cache is deleted outright; Unreal rebuilds it");

            return string.Join(". ", parts) + ".";
        }
    }

    public string Status
    {
        get
        {
            // The order of checks matters: a running search or removal comes first, then the last
            // removal message, so that message outlives the search that follows a removal.
            if (IsSearching)
                return "Looking through your project folders, Documents and the apps' own folders…";
            if (_removing)
                return "Removing…";
            if (Result.Length > 0)
                return Result;
            if (!_searched)
                return "Not looked yet.";
            if (Groups.Count == 0)
                return "Nothing left behind by Rhino, ZBrush, Blender or Unreal.";
            return SelectedCount == 0
                ? "Nothing is ticked. Choose what to remove; nothing goes on its own."
                : $"{SelectedCount} ticked.";
        }
    }

    /// <summary>Called when the page opens, so the first visit shows what is there.</summary>
    public Task OpenAsync() => _searched || _searching ? Task.CompletedTask : FindAsync();

    private async Task FindAsync()
    {
        // Result is cleared here, which is why RemoveAsync saves its message before calling this
        // method.
        IsSearching = true;
        Error = null;
        Result = "";
        try
        {
            var leftovers = await _services.Leftovers.FindAsync();
            // Groups is cleared only after the search returns, so the old rows stay visible while
            // looking; any earlier ticks are dropped with them.
            Groups.Clear();
            foreach (var group in leftovers.GroupBy(f => f.Kind))
                Groups.Add(new LeftoverGroup(
                    group.Key,
                    group.Select(l => new LeftoverItem(l, _services.IsDemo, Changed)).ToList(),
                    Changed));
            // Set only on success, so after a failure OpenAsync searches again the next time the
            // page opens.
            _searched = true;
        }
        catch (Exception ex) { Error = "Could not look for leftovers: " + ex.Message; }
        finally
        {
            IsSearching = false;
            Changed();
            // Changes to the Groups collection do not raise HasGroups on this view model, so it is
            // raised here by hand.
            Raise(nameof(HasGroups));
        }
    }

    private async Task RemoveAsync()
    {
        // The selection is captured before anything else changes, so it is exactly what the user
        // confirmed.
        var chosen = All.Where(i => i.IsSelected).Select(i => i.Leftover).ToList();
        IsConfirming = false;

        // A plain field, so Status has to be raised by hand.
        _removing = true;
        Raise(nameof(Status));
        Error = null;
        try
        {
            var result = await _services.Leftovers.RemoveAsync(chosen);

            // Both flags come from what was chosen, not from the result, so items skipped as
            // locked still shape the wording.
            var permanent = chosen.Any(c => c.Kind.Permanent);
            var recycled = chosen.Any(c => !c.Kind.Permanent);

            Result = $"Removed {result.Removed} ({Format.Bytes(result.Bytes)})" +
                     (recycled ? "; files are in the Recycle Bin." : ".") +
                     (result.Skipped > 0 ? $" {result.Skipped} in use or locked were left." : "");

            // Always saved with CanUndo false. If any permanent item was chosen, the Change text
            // names the Unreal cache even when other items went to the Recycle Bin.
            await _services.Store.SaveAsync(new RestorePoint
            {
                Action = "leftovers",
                Title = "Creative leftovers" + (_services.IsDemo ? " (demo)" : ""),
                Change = $"Removed {result.Removed} · {Format.Bytes(result.Bytes)}" +
                         (permanent ? " · Unreal cache deleted" : " · in the Recycle Bin"),

                CanUndo = false
            });

            var message = Result;
            // Cleared before the refresh so the search's own status updates are not reported as
            // still removing; the saved message is then put back over the empty Result.
            _removing = false;
            await FindAsync();
            Result = message;
        }
        catch (Exception ex) { Error = "Stopped: " + ex.Message; }
        finally
        {
            _removing = false;
            Changed();
        }
    }

    /// <summary>
    /// The single callback that items and groups call: it lets each group recompute its tri-state
    /// box, then raises every derived page property.
    /// </summary>
    private void Changed()
    {
        foreach (var group in Groups)
            group.Refresh();

        foreach (var name in new[] { nameof(SelectedCount), nameof(SelectedBytes), nameof(RemoveLabel), nameof(ConfirmText), nameof(Status) })
            Raise(name);

        CommandManager.InvalidateRequerySuggested();
    }
}

/// <summary>One kind of leftover, such as everything Unreal left behind.</summary>
public sealed class LeftoverGroup : ObservableObject
{
    private readonly Action _changed;
    private bool _expanded;

    public LeftoverGroup(LeftoverKind kind, IReadOnlyList<LeftoverItem> items, Action changed)
    {
        Kind = kind;
        Items = items;
        _changed = changed;
        ToggleCommand = new RelayCommand(() => IsExpanded = !IsExpanded);
    }

    public LeftoverKind Kind { get; }
    public IReadOnlyList<LeftoverItem> Items { get; }

    public string Title => Kind.Title;
    public string Note => Kind.Note;

    public string TotalText => $"{Items.Count} · {Format.Bytes(Items.Sum(i => i.Bytes))}";

    public bool IsExpanded
    {
        get => _expanded;
        set
        {
            Set(ref _expanded, value);
            Raise(nameof(ToggleText));
        }
    }

    public string ToggleText => IsExpanded ? "HIDE" : "CHOOSE";
    public string ToggleName => "Choose " + Kind.Title;
    public ICommand ToggleCommand { get; }

    /// <summary>
    /// Returns true when every item is ticked (which includes an empty group), null when only some
    /// are, and false when none are.
    /// </summary>
    public bool? AllSelected
    {
        get
        {
            if (Items.All(i => i.IsSelected)) return true;
            return Items.Any(i => i.IsSelected) ? null : false;
        }
        set
        {
            // A null from the indeterminate state counts as unticking; items are set quietly and
            // the page is told once.
            var on = value == true;
            foreach (var item in Items) item.SetQuietly(on);
            _changed();
        }
    }

    public void Refresh() => Raise(nameof(AllSelected));
}

/// <summary>One file, folder or cache the user can remove, with its tick box.</summary>
public sealed class LeftoverItem : ObservableObject
{
    private readonly Action _changed;
    private bool _selected;

    public LeftoverItem(Leftover leftover, bool demo, Action changed)
    {
        Leftover = leftover;
        _changed = changed;

        // In demo mode the command does nothing.
        ShowCommand = new RelayCommand(() =>
        {
            if (demo) return;
            // For a folder, Explorer opens the folder itself; for a file, /select opens its parent
            // with the file highlighted. The path is quoted so spaces survive.
            Process.Start(new ProcessStartInfo("explorer.exe",
                leftover.IsFolder ? $"\"{leftover.Path}\"" : $"/select,\"{leftover.Path}\"")
            { UseShellExecute = true });
        });
    }

    public Leftover Leftover { get; }

    public long Bytes => Leftover.Bytes;

    /// <summary>
    /// A folder shows its full path as the name and an empty Folder; a file splits into its file
    /// name and its directory.
    /// </summary>
    public string Name => Leftover.IsFolder ? Leftover.Path : Path.GetFileName(Leftover.Path);
    public string Folder => Leftover.IsFolder ? "" : Path.GetDirectoryName(Leftover.Path) ?? "";
    public string SizeText => Format.Bytes(Leftover.Bytes);
    /// <summary>
    /// Anything changed today reads "today"; other dates use the current culture's month names.
    /// </summary>
    public string DateText => Leftover.Modified.Date == DateTime.Today ? "today" : Leftover.Modified.ToString("d MMM yyyy");

    public ICommand ShowCommand { get; }

    public bool IsSelected
    {
        get => _selected;
        // _changed runs only when Set reports an actual change, so setting the same value again
        // triggers no page refresh.
        set { if (Set(ref _selected, value)) _changed(); }
    }

    /// <summary>Set without firing, so ticking a whole group is not 2,000 change notifications.</summary>
    public void SetQuietly(bool on)
    {
        // Writes the field directly so _changed is skipped; the caller runs it once afterwards,
        // while the tick box still gets its own notification.
        _selected = on;
        Raise(nameof(IsSelected));
    }
}
