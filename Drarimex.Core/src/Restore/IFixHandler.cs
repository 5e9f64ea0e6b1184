using Drarimex.Core.Doctor;

namespace Drarimex.Core.Restore;

/// <summary>Makes one kind of change — and remembers how to take it back.</summary>
public interface IFixHandler
{
    /// <summary>The action this handler deals with.</summary>
    string Action { get; }

    /// <summary>Apply the change. The record it returns is all that can ever undo it.</summary>
    Task<RestorePoint> ApplyAsync(Finding finding, CancellationToken ct = default);

    /// <summary>Put things back. Handlers are idempotent: undoing twice changes nothing further.</summary>
    Task UndoAsync(RestorePoint point, CancellationToken ct = default);
}
