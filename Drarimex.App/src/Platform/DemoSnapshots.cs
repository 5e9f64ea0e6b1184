/*
 * Sample copies and settings for the snapshot page in demo mode. Create hands small stand-in files
 * to the store's own Adopt, so they land in the store's layout under made-up project paths that
 * never exist on this PC. Settings is what the demo's page shows as chosen.
 */
using Drarimex.Core.Snapshots;

namespace Drarimex.App.Platform;

/// <summary>What the demo's snapshot store holds and how it is set.</summary>
internal static class DemoSnapshots
{
    private const string Rhino = @"C:\Users\you\Documents\Rhino projects";

    public static SnapshotSettings Settings { get; } = new()
    {
        Enabled = true,
        Folders = [Rhino, @"D:\Projects"],
        AutoSaveFiles = [Rhino + @"\Pavilion facade.3dm"],
    };

    /// <summary>Puts the sample versions into the store at <paramref name="root"/>; the same run's store is left as it is.</summary>
    public static void Create(string root)
    {
        var store = new SnapshotStore(root);
        if (store.List().Count > 0) return;
        var now = DateTime.Now;
        var samples = new (string Source, int KiloBytes, TimeSpan[] Ago)[]
        {
            (Rhino + @"\Pavilion facade.3dm", 2_400, [TimeSpan.FromMinutes(26), TimeSpan.FromHours(2), TimeSpan.FromDays(1), TimeSpan.FromDays(3)]),
            (Rhino + @"\Pavilion facade.gh", 180, [TimeSpan.FromHours(1), TimeSpan.FromDays(1)]),
            (@"D:\Projects\Harbour library\Harbour library.blend", 3_100, [TimeSpan.FromDays(1).Add(TimeSpan.FromHours(3)), TimeSpan.FromDays(5)]),
        };
        Directory.CreateDirectory(root);
        foreach (var (source, kiloBytes, ago) in samples)
            foreach (var a in ago)
            {
                var copy = Path.Combine(root, Guid.NewGuid().ToString("N") + ".partial");
                using (var file = File.Create(copy)) file.SetLength(kiloBytes * 1024L);
                store.Adopt(source, copy, now - a);
            }
    }
}
