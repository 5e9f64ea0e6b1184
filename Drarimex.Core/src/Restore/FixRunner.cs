/*
 * Applies automatic fixes for findings through handlers looked up by action name and records each
 * applied change as a restore point. Each change can later be undone through the same handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Drarimex.Core.Doctor;

namespace Drarimex.Core.Restore;

public sealed class FixRunner
{
    private readonly RestorePointStore _points;
    private readonly Dictionary<string, IFixHandler> _handlers;

    public FixRunner(IEnumerable<IFixHandler> handlers, RestorePointStore store)
    {
        _points = store;
        // ToDictionary throws if two handlers share an Action.
        _handlers = handlers.ToDictionary(h => h.Action);
    }

    public bool CanApply(Finding f)
        => f.Fix.Kind == FixKind.Automatic && _handlers.ContainsKey(f.Fix.Action);

    public async Task<RestorePoint> ApplyAsync(Finding finding, CancellationToken ct = default)
    {
        if (!_handlers.TryGetValue(finding.Fix.Action, out var handler))
        {
            throw new InvalidOperationException("No handler for '" + finding.Fix.Action + "'.");
        }

        // The point is saved only after the handler returns, so a throwing handler leaves nothing
        // in the store.
        var point = await handler.ApplyAsync(finding, ct);
        await _points.SaveAsync(point, ct);
        return point;
    }

    public async Task UndoAsync(RestorePoint point, CancellationToken ct = default)
    {
        // Undoing an already-undone point is a silent no-op.
        if (point.UndoneAt is not null)
        {
            return;
        }

        if (!point.CanUndo)
        {
            throw new InvalidOperationException("'" + point.Title + "' cannot be undone.");
        }

        if (!_handlers.TryGetValue(point.Action, out var handler))
        {
            throw new InvalidOperationException("No handler can undo '" + point.Action + "'.");
        }

        await handler.UndoAsync(point, ct);
        // Marked undone only after the handler's undo completes.
        await _points.MarkUndoneAsync(point, ct);
    }
}
