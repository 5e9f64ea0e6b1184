/*
 * Two fix handlers for a display refresh-rate finding. The real one switches the named display to
 * the finding's maximum rate and records the previous rate and device in a restore point. The demo
 * one only waits and reports the change. Undo reads back exactly the "device" and "hz" keys that
 * Apply wrote into Previous, so the two must stay in step.
 */
using Drarimex.Core.Doctor;
using Drarimex.Core.Restore;

namespace Drarimex.App.Platform;

/// <summary>
/// Raises the screen's refresh rate — a doctor fix, and undone like one.
/// </summary>
/// <remarks>
/// One store for every fix because the cleanups and this are all <i>reversible tweaks</i>; only the
/// "restore point" wording fits, not the mechanism.
/// </remarks>
internal sealed class RefreshRateFix : IFixHandler
{
    public string Action => "set-refresh-rate";

    public Task<RestorePoint> ApplyAsync(Finding finding, CancellationToken ct = default) => Task.Run(() =>
    {
        var device = (string)finding.Facts["display.deviceName"];
        // maxHz is held as a boxed double in Facts. Unboxing straight to int would throw, so it is
        // cast to double first, and the int cast then truncates, e.g. 143.9 becomes 143.
        var target = (int)(double)finding.Facts["display.maxHz"];
        // The current rate is read before the switch, so the restore point holds the rate to
        // return to.
        var before = DisplayModes.CurrentHz(device);

        DisplayModes.SetRefreshRate(device, target);

        return new RestorePoint
        {
            Action = Action,
            Title = "Display refresh rate",
            Change = $"{before} Hz → {target} Hz",
            Previous = new Dictionary<string, string> { ["device"] = device, ["hz"] = before.ToString() },
        };
    }, ct);

    /// <summary>
    /// int.Parse throws if Previous lacks an "hz" entry, and the indexer throws if it lacks
    /// "device".
    /// </summary>
    public Task UndoAsync(RestorePoint point, CancellationToken ct = default) => Task.Run(() =>
        DisplayModes.SetRefreshRate(point.Previous["device"], int.Parse(point.Previous["hz"])), ct);
}

/// <summary>Pretends to work, for the demo.</summary>
internal sealed class DemoFix(string action, string title) : IFixHandler
{
    public string Action => action;

    public async Task<RestorePoint> ApplyAsync(Finding finding, CancellationToken ct = default)
    {
        await Task.Delay(600, ct);
        // GetValueOrDefault lets a missing fact print as empty, e.g. " Hz → 144 Hz", instead of
        // throwing.
        var before = finding.Facts.GetValueOrDefault("display.currentHz");
        var target = finding.Facts.GetValueOrDefault("display.maxHz");
        return new RestorePoint { Action = Action, Title = title + " (demo)", Change = $"{before} Hz → {target} Hz" };
    }

    public Task UndoAsync(RestorePoint point, CancellationToken ct = default) => Task.Delay(300, ct);
}
