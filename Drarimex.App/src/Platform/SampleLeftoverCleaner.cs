/*
 * Stands in for the leftover search in demo mode: a fixed list with a few items of every kind, at
 * made-up paths. Removing drops the chosen items from the list, so a second search no longer shows
 * them, and nothing on the disk is touched.
 */
using Drarimex.Core.Cleanup;

namespace Drarimex.App.Platform;

/// <summary>Leftovers that are not really there, so the demo can find and remove them.</summary>
internal sealed class SampleLeftoverCleaner : ILeftoverCleaner
{
    private const long Mb = 1024 * 1024;
    private const string Me = @"C:\Users\you";

    private readonly List<Leftover> _left =
    [
        Make(CreativeLeftovers.RhinoBackup, @"Documents\Rhino projects\Pavilion\Pavilion facade.3dmbak", 412 * Mb, 3),
        Make(CreativeLeftovers.RhinoBackup, @"Documents\Rhino projects\Chair\Chair study.3dmbak", 96 * Mb, 40),
        Make(CreativeLeftovers.RhinoAutosave, @"AppData\Local\Temp\RhinoAutosave Pavilion facade.3dm", 388 * Mb, 12),
        Make(CreativeLeftovers.ZBrushQuickSave, @"Documents\ZBrushData2024\QuickSave\QuickSave3.zpr", 640 * Mb, 20),
        Make(CreativeLeftovers.BlenderBackup, @"Documents\Blender\Lamp.blend1", 58 * Mb, 6),
        Make(CreativeLeftovers.BlenderAutosave, @"AppData\Local\Temp\quit.blend", 71 * Mb, 1),
        Make(CreativeLeftovers.BlenderRenders, @"C:\tmp\0001.png", 24 * Mb, 90),
        new(CreativeLeftovers.UnrealCache, Path.Combine(Me, @"AppData\Local\UnrealEngine\5.4\DerivedDataCache"),
            true, 18_400 * Mb, DateTime.Today.AddDays(-30)),
    ];

    /// <summary>
    /// A file under the sample profile (a rooted path stays as it is), last changed the given
    /// number of days ago.
    /// </summary>
    private static Leftover Make(LeftoverKind kind, string path, long bytes, int days) =>
        new(kind, Path.Combine(Me, path), false, bytes, DateTime.Today.AddDays(-days));

    public async Task<IReadOnlyList<Leftover>> FindAsync(CancellationToken ct = default)
    {
        await Task.Delay(1000, ct);
        return _left.ToList();
    }

    /// <summary>Everything chosen goes; nothing is ever locked in the demo.</summary>
    public async Task<LeftoverResult> RemoveAsync(IReadOnlyList<Leftover> chosen, CancellationToken ct = default)
    {
        await Task.Delay(900, ct);
        var gone = _left.Where(chosen.Contains).ToList();
        _left.RemoveAll(gone.Contains);
        return new LeftoverResult(gone.Count, gone.Sum(l => l.Bytes), chosen.Count - gone.Count);
    }
}
