/*
 * The other half of RestorePointItem: whether its change has been undone, read from the point's
 * own UndoneAt, which the store sets and UndoAsync sets on the row's copy.
 */
namespace Drarimex.App.ViewModels;

public sealed partial class RestorePointItem
{
    /// <summary>True once the point carries an undo date, from the store or from this row.</summary>
    public bool IsUndone => _point.UndoneAt is not null;
}
