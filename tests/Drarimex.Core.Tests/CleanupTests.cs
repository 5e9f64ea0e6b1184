/*
 * Each test builds files under Dir, the temporary folder from TempFolderTests, or an in-memory
 * registry, then runs one cleanup-side service and checks its result. The services covered are
 * age-based file cleaning, leftover finding, duplicate detection, storage sizing and recycling
 * rules, quiet-setting undo through restore points, and startup advice.
 */
using Drarimex.Core.Audit;
using Drarimex.Core.Cleanup;
using Drarimex.Core.Quiet;
using Drarimex.Core.Restore;
using Drarimex.Core.Startup;
using Drarimex.Core.Storage;

namespace Drarimex.Core.Tests;

public class CleanupTests : TempFolderTests
{
    /// <summary>
    /// Writes a zero-filled file of the given byte count by passing the optional UTC write time
    /// straight to the byte-array Write overload.
    /// </summary>
    private string Write(string relative, int bytes, DateTime? writtenUtc = null) =>
        Write(relative, new byte[bytes], writtenUtc);

    [Fact]
    public async Task FileCleanerClearsOnlyOldFilesPrunesEmptiedFoldersAndRefusesARoot()
    {
        // A single captured instant serves both to stamp the files and as the cleaner's clock.
        // Measured against the 1-day MinimumAge, old.tmp at 3 days qualifies and new.tmp at 0 days
        // does not.
        var now = DateTime.UtcNow;
        Write(@"cache/sub/old.tmp", 100, now.AddDays(-3));
        var fresh = Write(@"cache/new.tmp", 50, now);
        var category = new CleanupCategory
        {
            Id = "temp", Name = "Temporary files", Description = "Old files.",
            MinimumAge = TimeSpan.FromDays(1), Roots = [Path.Combine(Dir, "cache")],
        };
        var cleaner = new FileCleaner([category], () => now);

        var estimate = Assert.Single(await cleaner.EstimateAsync());
        // Only old.tmp is counted, so the estimate is 100 bytes in 1 file, and new.tmp's 50 bytes
        // stay out.
        Assert.Equal((100L, 1), (estimate.Bytes, estimate.Files));

        var result = await cleaner.CleanAsync(["temp"]);
        Assert.Equal((100L, 1, 0), (result.BytesFreed, result.FilesRemoved, result.FilesSkipped));
        Assert.Equal(["Temporary files"], result.Categories);
        // cache/sub held only old.tmp, so it is pruned once emptied, while cache survives because
        // new.tmp remains in it.
        Assert.False(Directory.Exists(Path.Combine(Dir, "cache", "sub")));
        Assert.True(File.Exists(fresh));

        // The with-expression copies the category and changes only Roots, pointing them at Dir's
        // drive root, which makes even an estimate throw.
        var root = category with { Roots = [Path.GetPathRoot(Dir)!] };
        await Assert.ThrowsAsync<InvalidOperationException>(() => new FileCleaner([root]).EstimateAsync());
        // The path is upper-cased, so this shows that the protected-folder check ignores letter
        // case.
        Assert.True(FileCleaner.IsProtected(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).ToUpperInvariant()));
    }

    [Fact]
    public void CreativeLeftoversFindsEachKindInKindOrder()
    {
        // Files are written in a different order from the expected kind order, so the assertion
        // checks that output follows kind order rather than discovery order.
        Write(@"projects/Pavilion/facade.3dmbak", 10);
        Write(@"docs/scene.blend1", 20);
        Write(@"docs/scene.blend", 20);
        Write(@"temp/quit.blend", 30);
        Write(@"temp/deeper/autosave.blend", 30);
        Write(@"public/ZBrushData2024/QuickSave/QuickSave1.zpr", 40);
        Write(@"tmp/0001.png", 50);
        Write(@"local/UnrealEngine/5.4/DerivedDataCache/a/b.ddp", 60);
        Write(@"local/UnrealEngine/5.4/DerivedDataCache/c.ddp", 5);
        // An empty cache folder for another engine version sits beside the full one, and only the
        // full 5.4 folder is reported.
        Directory.CreateDirectory(Path.Combine(Dir, "local/UnrealEngine/5.3/DerivedDataCache"));
        var places = new LeftoverPlaces(Path.Combine(Dir, "local"), Path.Combine(Dir, "temp"),
            Path.Combine(Dir, "public"), Path.Combine(Dir, "docs"), [Path.Combine(Dir, "projects")],
            Path.Combine(Dir, "tmp"));

        // The result holds six entries, one per kind: scene.blend itself adds none, and the two
        // .blend files under temp do not produce two autosave entries.
        var found = CreativeLeftovers.Find(places);

        Assert.Equal(["rhino-backup", "zbrush-quicksave", "blender-backup", "blender-autosave", "blender-renders", "unreal-ddc"],
            found.Select(l => l.Kind.Id));
        var unreal = found[^1];
        Assert.True(unreal.IsFolder);
        // The cache entry is a whole folder, and its 65 bytes are 60 + 5, which includes the .ddp
        // file nested in a/b.
        Assert.Equal((65L, Path.Combine(Dir, "local/UnrealEngine/5.4/DerivedDataCache")), (unreal.Bytes, unreal.Path));
    }

    [Fact]
    public void DuplicateFinderFindsExactCopiesAndChecksThemAgainBeforeRemoval()
    {
        // The (byte) cast wraps, so the 2000 bytes repeat 0 through 255.
        var same = Enumerable.Range(0, 2000).Select(i => (byte)i).ToArray();
        var first = Write(@"a/first.bin", same, DateTime.UtcNow.AddDays(-2));
        var second = Write(@"b/second.bin", same);
        // Same size as the pair but with reversed bytes, so it is not a copy.
        Write(@"b/other.bin", same.Reverse().ToArray());
        // Identical to the pair, but it lies under the folder passed as excluded, so it stays out
        // of the set.
        Write(@"skipped/third.bin", same);
        Write(@"a/small.bin", same[..500]);
        // Same first 64 KB, different ending: only the whole-file pass tells them apart.
        var big = new byte[70_000];
        Write(@"a/big.bin", big);
        big[^1] = 1;
        // The two big files differ only in their final byte.
        Write(@"b/big.bin", big);

        // An empty root (a known folder that doesn't exist) is passed over, not an error.
        var set = Assert.Single(DuplicateFinder.Find(["", Dir], [Path.Combine(Dir, "skipped")], 1000));

        Assert.Equal(2000, set.Size);
        // The set lists the older first.bin before second.bin and takes its Name from first.bin.
        Assert.Equal([first, second], set.Files.Select(f => f.Path));
        Assert.Equal("first.bin", set.Name);
        Assert.True(DuplicateFinder.SafeToRemove(set, set.Files[1]));
        // Changing the first file, the one kept, makes removing the second unsafe, so SafeToRemove
        // compares the files again rather than trusting the earlier scan.
        File.AppendAllText(first, "changed");
        Assert.False(DuplicateFinder.SafeToRemove(set, set.Files[1]));
    }

    [Fact]
    public void StorageMapSizesTheTreeAndRemovesANodeFromEveryTotal()
    {
        Write(@"a/one.bin", 300);
        Write(@"a/b/two.bin", 200);
        Write(@"three.bin", 100);
        for (var i = 0; i < 13; i++) Write($"many/{i}.bin", 1);

        var map = StorageMap.Scan(Dir);

        // 300 + 200 + 100 + 13 × 1 = 613 bytes across 16 files.
        Assert.Equal((613L, 16L), (map.Bytes, map.Files));
        // The children come largest first: a at 500 bytes, three.bin at 100 and many at 13.
        Assert.Equal(["a", "three.bin", "many"], map.Children.Select(c => c.Name));
        var many = map.Children[2];
        // many counts 13 files but has only 12 child nodes, so not every file gets a node of its
        // own.
        Assert.Equal((12, 13L), (many.Children.Count, many.Files));

        var b = map.Children[0].Children.Single(c => c.Name == "b");
        // Removing b (200 bytes, 1 file) takes a from 500 to 300 and the root from 613 to 413
        // bytes and from 16 to 15 files.
        b.Remove();
        Assert.Equal((300L, 413L, 15L), (map.Children[0].Bytes, map.Bytes, map.Files));
        Assert.DoesNotContain(b, map.Children[0].Children);
    }

    [Fact]
    public void StorageMapRecyclesNothingProtectedNorWhatHoldsIt()
    {
        var programs = Path.Combine(Dir, "Programs");
        var windows = Path.Combine(Dir, "Windows");

        // A path inside a protected folder, a folder holding one, and the system folder even with
        // a trailing separator are all refused; Programs2 only shares a name prefix and may be
        // recycled.
        Assert.False(StorageMap.CanRecycle(Path.Combine(programs, "App"), windows, [programs]));
        Assert.False(StorageMap.CanRecycle(Dir, windows, [programs]));
        Assert.False(StorageMap.CanRecycle(windows + Path.DirectorySeparatorChar, windows, []));
        Assert.True(StorageMap.CanRecycle(programs + "2", windows, [programs]));
    }

    [Fact]
    public async Task QuietWindowsAppliesAndUndoesThroughTheRestoreList()
    {
        var registry = new MemoryRegistry();
        var quiet = new QuietWindows(registry);
        var bing = QuietCatalog.Find("bing")!;
        const string Search = @"Software\Microsoft\Windows\CurrentVersion\Search";
        // The value is set to 1 before Apply, so the undo has a prior value to put back.
        registry.Write(Search, "BingSearchEnabled", 1);

        var point = quiet.Apply(bing);
        Assert.True(quiet.IsQuiet(bing));

        var store = new RestorePointStore(Path.Combine(Dir, "points"));
        await store.SaveAsync(point);
        // The undo runs through FixRunner with the saved point, the same route a user's undo
        // takes.
        await new FixRunner([new QuietWindowsFix(quiet)], store).UndoAsync(point);

        Assert.False(quiet.IsQuiet(bing));
        Assert.Equal(1, registry.Read(Search, "BingSearchEnabled"));
        // The policy value is absent after the undo, and the stored point is marked with UndoneAt.
        Assert.Null(registry.Read(@"Software\Policies\Microsoft\Windows\Explorer", "DisableSearchBoxSuggestions"));
        Assert.NotNull(Assert.Single(await store.ListAsync()).UndoneAt);
    }

    [Fact]
    public void QuietWindowsPutsBackWhatItWroteWhenWindowsRefusesAValue()
    {
        // The registry refuses writes to the named value, so Apply fails partway through the
        // entry.
        var registry = new MemoryRegistry { Protected = { "Start_IrisRecommendations" } };
        var quiet = new QuietWindows(registry);
        var startAds = QuietCatalog.Find("start-ads")!;

        Assert.Throws<UnauthorizedAccessException>(() => quiet.Apply(startAds));

        // None of the entry's values remain afterwards, so writes made before the refusal were
        // taken back.
        Assert.All(startAds.Values, v => Assert.Null(registry.Read(v.Key, v.Name)));
    }

    [Fact]
    public void StartupAdviceComesFromTheExeName()
    {
        Assert.Equal(StartupAdvice.CanWait, StartupAdviceBook.For(@"C:\Program Files (x86)\Steam\steam.exe").Advice);
        Assert.Equal(StartupAdvice.Essential, StartupAdviceBook.For(@"C:\Windows\System32\SecurityHealthSystray.exe").Advice);
        // An unknown exe and a null path both give Unknown with no reason text.
        Assert.Equal((StartupAdvice.Unknown, (string?)null), StartupAdviceBook.For(@"C:\Tools\something.exe"));
        Assert.Equal((StartupAdvice.Unknown, (string?)null), StartupAdviceBook.For(null));
    }
}
