/*
 * Plugs Quiet Windows into the restore list as a fix handler under QuietWindows.ActionName. Undo
 * goes straight to QuietWindows.Undo, and Apply always throws.
 */
using Drarimex.Core.Doctor;
using Drarimex.Core.Restore;

namespace Drarimex.Core.Quiet;

/// <summary>
/// Lets the restore list undo a Quiet Windows change. These changes are made from their own page
/// and are never applied as a fix, so applying refuses outright.
/// </summary>
public sealed class QuietWindowsFix : IFixHandler
{
    private readonly QuietWindows _quiet;

    public QuietWindowsFix(QuietWindows quiet)
    {
        _quiet = quiet;
    }

    public string Action => QuietWindows.ActionName;

    public Task<RestorePoint> ApplyAsync(Finding finding, CancellationToken ct = default) =>
        throw new NotSupportedException("Quiet Windows is changed from its own page.");

    public Task UndoAsync(RestorePoint point, CancellationToken ct = default)
    {
        // Runs synchronously and ignores ct, so cancelling does not stop a restore that has
        // started.
        _quiet.Undo(point);
        return Task.CompletedTask;
    }
}
