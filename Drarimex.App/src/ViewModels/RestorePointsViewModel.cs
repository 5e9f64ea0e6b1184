/*
 * Lists recorded changes and lets each one be undone. LoadAsync rebuilds Items from the store
 * every time, wrapping each point in a RestorePointItem that shares the services. Each item undoes
 * its own point through the fixes service and then updates only its in-memory copy.
 */
using Drarimex.Core.Restore;
using System.Collections.ObjectModel;
using System.Windows.Input;
namespace Drarimex.App.ViewModels;

public sealed class RestorePointsViewModel : ObservableObject
{
  private readonly AppServices _services;
  /// <summary>
  /// Starts true, so the empty state shows until a load finds points.
  /// </summary>
  private bool _isEmpty = true;

  public RestorePointsViewModel(AppServices services)
  {
    _services = services;
    Items = [];
  }

  public ObservableCollection<RestorePointItem> Items { get; }

  public bool IsEmpty
  {
    get => _isEmpty;
    private set => Set(ref _isEmpty, value);
  }

  /// <summary>Reads the list of restore points off the disk.</summary>
  public async Task LoadAsync()
  {
    var points = await _services.Store.ListAsync();
    // The list is cleared only after the read returns, so the old rows stay visible while it runs.
    Items.Clear();
    foreach (var point in points) { Items.Add(new RestorePointItem(point, _services)); }
    IsEmpty = Items.Count == 0;
  }
}

/// <summary>
/// One change on the History page. Undone changes stay in the list with the date they were undone, and a change that
/// cannot be undone says so.
/// </summary>
public sealed partial class RestorePointItem : ObservableObject
{
  private readonly AppServices _services;
  private RestorePoint _point;
  private string? _error;

  public RestorePointItem(RestorePoint point, AppServices services)
  {
    _point = point;
    _services = services;
    UndoCommand = new AsyncCommand(UndoAsync, () => CanUndo);
  }

  public string Title => _point.Title;
  public string Change => _point.Change;
  public string When => _point.CreatedAt.ToString("d MMMM yyyy · HH:mm");
  /// <summary>
  /// This also gates UndoCommand, so an undone or unundoable point cannot be undone again.
  /// </summary>
  public bool CanUndo => _point.CanUndo && !IsUndone;
  /// <summary>
  /// Example: an undoable point undone on 3 March reads "UNDONE 3 MAR", an undoable point not yet
  /// undone reads "IN EFFECT", and a non-undoable one reads "CANNOT BE UNDONE".
  /// </summary>
  public string State => _point.CanUndo ? IsUndone ? $"UNDONE {_point.UndoneAt:d MMM}".ToUpperInvariant() : "IN EFFECT"
                                                  : "CANNOT BE UNDONE";
  public string? Error { get => _error; private set { Set(ref _error, value); Raise(nameof(HasError)); } }

  public bool HasError => Error is not null;

  public ICommand UndoCommand { get; }

  private async Task UndoAsync()
  {
    // If the undo throws, the point stays as it was and the message is shown instead.
    try
    {
      Error = null;
      await _services.Fixes.UndoAsync(_point);
      // Only this copy is marked undone; the next LoadAsync rebuilds the rows from the store.
      _point = _point with { UndoneAt = DateTimeOffset.Now };
      Raise(nameof(IsUndone));
      Raise(nameof(CanUndo));
      Raise(nameof(State));
    }
    catch (Exception e) { Error = "Could not undo: " + e.Message; }
  }
}
