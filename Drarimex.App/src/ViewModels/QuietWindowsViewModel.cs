/*
 * Builds one QuietItem per catalog entry, each given this view model, and offers a command that
 * turns off every item still on, one after another. Summary and the command's can-execute both
 * come from the items' IsQuiet, so Open re-reads every item from the system, and Changed re-raises
 * both after a switch.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Drarimex.Core.Quiet;

namespace Drarimex.App.ViewModels;

/// <summary>
/// Turning Windows's own noise off, in place.
///
/// Each item turns off by itself, and one command turns off all that are
/// still on.
/// </summary>
public sealed class QuietWindowsViewModel : ObservableObject
{
    private readonly AppServices _services;
    private string? _error;

    public ObservableCollection<QuietItem> Items { get; } = new();

    public QuietWindowsViewModel(AppServices services)
    {
        _services = services;
        foreach (var tweak in QuietCatalog.All)
            Items.Add(new QuietItem(tweak, this));

        // Items are switched in order, each awaited before the next; the command can run only
        // while at least one item is still on.
        QuietAllCommand = new AsyncCommand(
            async () => { foreach (var item in Items.Where(i => !i.IsQuiet)) await item.SetAsync(true); },
            () => Items.Any(i => !i.IsQuiet));
    }

    public ICommand QuietAllCommand { get; }

    public string? Error { get => _error; internal set { Set(ref _error, value); Raise(nameof(HasError)); } }
    public bool HasError => Error != null;

    public string Summary
    {
        get
        {
            var quiet = Items.Count(i => i.IsQuiet);
            return quiet == Items.Count ? "Windows is quiet. Every switch below is off."
                 : quiet == 0 ? "Everything below is still on, as Windows comes."
                 : $"{quiet} of {Items.Count} turned off.";
        }
    }

    /// <summary>
    /// Read from the system each time, rather than remembered.
    /// Updates can turn things back on, so a switch must not be shown as off
    /// without checking again.
    /// </summary>
    public void Open()
    {
        foreach (var item in Items) item.Refresh();
        Raise(nameof(Summary));
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Internal, so items that hold this view model can reach the services and report changes.
    /// </summary>
    internal AppServices Services => _services;
    internal void Changed() { Raise(nameof(Summary)); CommandManager.InvalidateRequerySuggested(); }
}
