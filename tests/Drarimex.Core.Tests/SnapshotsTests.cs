/*
 * Tests file recovery: a snapshot store that takes, replaces, restores and prunes file versions,
 * the folder-based link with a Rhino plugin, a crash guard that turns app and system samples into
 * notes, autosave discovery, and the autosave interval ladder. Files are written into the test
 * folder with set times, and every clock value is passed in.
 */
using Drarimex.Core.Recovery;
using Drarimex.Core.Snapshots;

namespace Drarimex.Core.Tests;

public sealed class SnapshotsTests : TempFolderTests
{
    /// <summary>
    /// Fixed local time; the restored copy's name below carries its date and time.
    /// </summary>
    private static readonly DateTime Now = new(2026, 6, 1, 10, 0, 0);

    [Fact]
    public async Task StoreTakesSkipsReplacesRestoresAndPrunes()
    {
        var store = new SnapshotStore(Path.Combine(Dir, "store"));
        var model = Write(Path.Combine("work", "model.3dm"), "one", Now);

        Assert.Equal(SnapshotOutcome.Taken, await store.TakeAsync(model, Now));
        // Same content a minute later is not stored again.
        Assert.Equal(SnapshotOutcome.Unchanged, await store.TakeAsync(model, Now.AddMinutes(1)));
        Write(Path.Combine("work", "model.3dm"), "two", Now.AddMinutes(5));
        // Changed content five minutes on replaces the version taken at Now instead of adding one.
        Assert.Equal(SnapshotOutcome.Replaced, await store.TakeAsync(model, Now.AddMinutes(5)));
        Write(Path.Combine("work", "model.3dm"), "three", Now.AddMinutes(30));
        // Thirty minutes on, a change becomes a new version.
        Assert.Equal(SnapshotOutcome.Taken, await store.TakeAsync(model, Now.AddMinutes(30)));
        Write(Path.Combine("work", "model.3dm"), "four", Now.AddDays(2));
        Assert.Equal(SnapshotOutcome.Taken, await store.TakeAsync(model, Now.AddDays(2)));

        var file = Assert.Single(store.List());
        Assert.Equal(model, file.Source);
        // Versions list newest first, and the 10:00 one is gone, replaced at 10:05.
        Assert.Equal([Now.AddDays(2), Now.AddMinutes(30), Now.AddMinutes(5)], file.Versions.Select(v => v.TakenAt));

        var restored = store.RestoreCopy(file, file.Versions[2]);
        // The copy is written beside the source with the version's time in its name, and the
        // source keeps its current content.
        Assert.Equal(Path.Combine(Dir, "work", "model (snapshot 1 Jun 10-05).3dm"), restored);
        Assert.Equal("two", File.ReadAllText(restored));
        Assert.Equal("four", File.ReadAllText(model));

        // A day on, one copy a day is kept: the 10:30 one of the first day.
        store.Prune(Now.AddDays(3), long.MaxValue);
        // The 10:05 copy goes, while the copy from two days on is kept.
        Assert.Equal([Now.AddDays(2), Now.AddMinutes(30)], store.List()[0].Versions.Select(v => v.TakenAt));
        // No room at all still keeps the newest.
        store.Prune(Now.AddDays(3), 0);
        Assert.Equal([Now.AddDays(2)], store.List()[0].Versions.Select(v => v.TakenAt));
    }

    [Fact]
    public void RhinoLinkCarriesRequestsPresenceAndCopies()
    {
        var folder = Path.Combine(Dir, "Rhino");

        var request = RhinoLink.WriteRequest(folder, "Every 10 minutes", [@"C:\p\a.3dm"], Now);
        var note = RhinoLink.Parse(File.ReadAllText(request));
        // Parse gives each key a list of values, hence Single.
        Assert.Equal(("Every 10 minutes", @"C:\p\a.3dm"), (note["reason"].Single(), note["only"].Single()));

        File.WriteAllText(Path.Combine(folder, "plugin-1.txt"), RhinoLink.Format([("pid", "1"), ("rhino", "8.0"), ("runtime", "net7"), ("doc", @"C:\p\a.3dm")]));
        File.WriteAllText(Path.Combine(folder, "plugin-2.txt"), RhinoLink.Format([("pid", "2"), ("rhino", "7.0")]));
        // Only pid 1 is alive by the predicate, and the dead plugin's note file is deleted along
        // the way.
        var running = Assert.Single(RhinoLink.Running(folder, pid => pid == 1));
        Assert.Equal((1, "8.0", @"C:\p\a.3dm"), (running.Pid, running.Rhino, running.Docs.Single()));
        Assert.False(File.Exists(Path.Combine(folder, "plugin-2.txt")));

        var copies = RhinoLink.Copies(folder);
        Directory.CreateDirectory(copies);
        File.WriteAllText(Path.Combine(copies, "c1.txt"), RhinoLink.Format([("source", ""), ("name", "Untitled.3dm"), ("reason", "Before Make2D"), ("at", "2026-06-01T09:00:00Z")]));
        File.WriteAllText(Path.Combine(copies, "c1.3dm"), "model");
        File.WriteAllText(Path.Combine(copies, "c2.txt"), RhinoLink.Format([("source", @"C:\p\b.3dm")]));
        // c2 has no model file beside it, so only c1 is waiting.
        var copy = Assert.Single(RhinoLink.Waiting(folder));
        Assert.Equal("Before Make2D", copy.Reason);

        var store = new SnapshotStore(Path.Combine(Dir, "store"));
        Assert.Equal(SnapshotOutcome.Taken, store.Adopt(RhinoLink.SourceFor(copy, store.Root), copy.File, copy.At));
        // An empty source puts the copy under a folder for unsaved Rhino models, and adopting
        // moves the file out of the copies folder.
        Assert.Equal(Path.Combine(store.Root, "Rhino (not saved yet)", "Untitled.3dm"), Assert.Single(store.List()).Source);
        Assert.False(File.Exists(copy.File));
    }

    [Fact]
    public void CrashGuardNotesHangsAndLowMemory()
    {
        var guard = new CrashGuard();
        var calm = new SystemSample(16L << 30, 8L << 30, false);
        AppSample Rhino(double cores = 0, bool hung = false) => new("Rhino", cores, 1L << 30, hung);

        Assert.Empty(guard.Feed(Now, [Rhino(hung: true)], calm));
        // The hang is noted on the second hung sample, 3 seconds after the first.
        Assert.Equal(GuardReason.NotResponding, Assert.Single(guard.Feed(Now.AddSeconds(3), [Rhino(hung: true)], calm)).Reason);
        // Still hung: the same note waits out its cooldown.
        Assert.Empty(guard.Feed(Now.AddSeconds(6), [Rhino(hung: true)], calm));

        // The second value drops from 8 GiB to 512 MiB, and with it the feed 200 s on gives a
        // low-memory note.
        var low = new SystemSample(16L << 30, 1L << 29, false);
        Assert.Equal(GuardReason.LowMemory, Assert.Single(guard.Feed(Now.AddSeconds(200), [Rhino()], low)).Reason);
    }

    [Fact]
    public void AutosavesAreFoundNewestFirstAndOldOrEmptyOnesLeftOut()
    {
        var local = Path.Combine(Dir, "Local");
        var temp = Path.Combine(Dir, "Temp");
        var today = DateTime.Now;
        Write(Path.Combine("Local", "McNeel", "Rhinoceros", "8.0", "AutoSave", "facade.3dm"), "model", today.AddHours(-3));
        Write(Path.Combine("Local", "McNeel", "Rhinoceros", "8.0", "AutoSave", "old.3dm"), "model", today.AddDays(-20));
        Write(Path.Combine("Local", "McNeel", "Rhinoceros", "8.0", "AutoSave", "empty.3dm"), "", today);
        Write(Path.Combine("Temp", "scene.blend"), "scene", today.AddMinutes(-10));

        var found = Autosaves.Find(new RecoveryPlaces(local, Path.Combine(Dir, "Roaming"), temp, Path.Combine(Dir, "Public")), today);

        // Newest first; the 20-day-old and the empty autosave are left out, and the missing
        // Roaming and Public folders don't stop the search.
        Assert.Equal([("Blender", "scene.blend"), ("Rhino", "facade.3dm")], found.Select(a => (a.App, a.Name)));
    }

    [Fact]
    public void AutoSaveIntervalsSnapToTheLadderAndWaitAWholeInterval()
    {
        Assert.Equal([10, 15, 60], AutoSaveIntervals.Minutes);
        Assert.Equal(10, AutoSaveIntervals.Normalize(0));
        // Each value lands on the closest rung: 20 is 5 from 15 and 40 from 60, 45 is 15 from 60
        // and 30 from 15.
        Assert.Equal(15, AutoSaveIntervals.Normalize(20));
        Assert.Equal(60, AutoSaveIntervals.Normalize(45));
        Assert.Equal(60, AutoSaveIntervals.Normalize(600));

        var then = new DateTime(2026, 5, 1, 12, 0, 0);
        Assert.False(AutoSaveIntervals.IsDue(then, then.AddMinutes(14), 15));
        Assert.True(AutoSaveIntervals.IsDue(then, then.AddMinutes(15), 15));
        // 30 minutes falls short of 45 and of the 60 it snaps to.
        Assert.False(AutoSaveIntervals.IsDue(then, then.AddMinutes(30), 45));
    }

    [Fact]
    public void CrashGuardSaysWhyInPlainWords()
    {
        var guard = new CrashGuard();
        var start = new DateTime(2026, 5, 1, 12, 0, 0);
        var system = new SystemSample(16L << 30, 8L << 30, false);
        var busy = new List<GuardEvent>();

        for (var s = 0; s <= 180; s += 10)
            busy.AddRange(guard.Feed(start.AddSeconds(s), [new AppSample("Rhino", 1.0, 1L << 30, false)], system));
        // Blender is barely busy, so the heat-throttling flag alone yields the note.
        var hot = guard.Feed(start.AddSeconds(190), [new AppSample("Blender", 0.1, 1L << 30, false)], system with { HeatThrottling = true });

        Assert.Equal("Rhino had been working much longer than usual", Assert.Single(busy).Why);
        Assert.Equal("This computer was running hot with Blender open", Assert.Single(hot).Why);
    }
}
