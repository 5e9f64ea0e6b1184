/*
 * Tests applying and undoing fixes through the restore-point store, the weekly recap and its
 * Sunday schedule, and weekly tune-up timing and summary. They also cover how fixes and frame-rate
 * gains are sorted for home screens, and how the app catalogue follows running programs.
 */
using Drarimex.Core.Cleanup;
using Drarimex.Core.Doctor;
using Drarimex.Core.Hardware;
using Drarimex.Core.Recap;
using Drarimex.Core.Restore;
using Drarimex.Core.Sensors;
using Drarimex.Core.WorkModes;

namespace Drarimex.Core.Tests;

public class FixesTests : TempFolderTests
{
    /// <summary>
    /// A fixed date keeps the sample profile's age-based findings stable.
    /// </summary>
    private static readonly DateTime Today = new(2026, 6, 1);

    /// <summary>Records its undos; what the program's RefreshRateFix does to a display is Windows' part.</summary>
    private sealed class CountingFix : IFixHandler
    {
        /// <summary>
        /// A public counter, so the test can see that the handler's undo ran exactly once.
        /// </summary>
        public int Undos;
        public string Action => "set-refresh-rate";

        /// <summary>
        /// Returns a new point without touching any display, so the runner's own saving and undo
        /// bookkeeping is what gets tested.
        /// </summary>
        public Task<RestorePoint> ApplyAsync(Finding finding, CancellationToken ct = default) =>
            Task.FromResult(new RestorePoint { Action = Action, Title = "Display refresh rate", Change = "60 Hz → 165 Hz" });

        public Task UndoAsync(RestorePoint point, CancellationToken ct = default)
        {
            Undos++;
            return Task.CompletedTask;
        }
    }

    [Fact]
    public async Task FixRunnerAppliesSavesAPointAndUndoesItOnce()
    {
        var store = new RestorePointStore(Dir);
        var handler = new CountingFix();
        var runner = new FixRunner([handler], store);
        // The creator desktop yields exactly one automatic fix, the refresh-rate one, which
        // matches this handler's Action.
        var finding = new DoctorEngine(RuleSet.BuiltIn()).Examine(SampleProfiles.CreatorDesktop(Today), Today)
            .Single(f => f.Fix.Kind == FixKind.Automatic);

        Assert.True(runner.CanApply(finding));
        var point = await runner.ApplyAsync(finding);
        Assert.Equal(point.Id, Assert.Single(await store.ListAsync()).Id);

        await runner.UndoAsync(point);
        var undone = Assert.Single(await store.ListAsync());
        Assert.NotNull(undone.UndoneAt);
        // The stored copy already carries UndoneAt, so undoing it again leaves the handler's count
        // at 1.
        await runner.UndoAsync(undone);
        Assert.Equal(1, handler.Undos);

        // A point copied with CanUndo false is refused with an exception.
        await Assert.ThrowsAsync<InvalidOperationException>(() => runner.UndoAsync(point with { CanUndo = false }));
    }

    [Fact]
    public void WeeklyRecapCountsOnlyTheSevenDaysUpToNow()
    {
        var now = new DateTimeOffset(2026, 6, 7, 18, 0, 0, TimeSpan.Zero);
        GameSession Game(string name, DateTimeOffset ended, double fps) => new()
        {
            Game = name, Started = ended.AddHours(-2), Ended = ended, Frames = new FrameStats(fps, fps / 2, 0, 1000, 600),
        };
        RestorePoint Point(DateTimeOffset at, bool undone = false) => new()
        {
            Action = "cleanup", Title = "Clean up", Change = "", CreatedAt = at, BytesFreed = 1000,
            UndoneAt = undone ? at : null,
        };

        var recap = WeeklyRecap.Build(now,
            [Game("Doom", now.AddDays(-1), 90), Game("Quake", now.AddDays(-7), 200)],
            [Point(now.AddDays(-2)), Point(now.AddDays(-3), undone: true), Point(now.AddDays(-8))],
            [now.LocalDateTime.AddDays(-1), now.LocalDateTime.AddDays(-9)],
            [new WorkModeHistoryEntry("Blender", now.AddHours(-3), now.AddHours(-2.5))]);

        Assert.Equal(1, recap.Sessions);
        Assert.Equal(TimeSpan.FromHours(2), recap.PlayTime);
        Assert.Equal("Doom", recap.TopGame);
        Assert.Equal(90, recap.BestFps);
        // BytesFreed 2000 includes the undone point, while Changes 1 counts only the point still
        // in effect.
        Assert.Equal(2000, recap.BytesFreed);
        Assert.Equal(1, recap.Changes);
        // The list holds local times, and only the one a day back falls inside the window.
        Assert.Equal(1, recap.Copies);
        // The work-mode entry ran from 3 hours to 2.5 hours ago, giving 30 minutes.
        Assert.Equal(TimeSpan.FromMinutes(30), recap.FocusTime);
        Assert.True(WeeklyRecap.Build(now, [], [], [], []).IsEmpty);
    }

    [Fact]
    public void RecapIsDueOncePerSundayEvening()
    {
        var sundayEvening = new DateTime(2026, 6, 7, 18, 0, 0);

        // From a Wednesday morning, the due moment is the Sunday 18:00 before it.
        Assert.Equal(sundayEvening, RecapSchedule.LastSundayEvening(new DateTime(2026, 6, 10, 10, 0, 0)));
        Assert.True(RecapSchedule.IsDue(new DateTime(2026, 6, 8, 9, 0, 0), null));
        Assert.True(RecapSchedule.IsDue(new DateTime(2026, 6, 8, 9, 0, 0), sundayEvening.AddMinutes(-1)));
        // Due means nothing was shown yet or the last showing came before the latest Sunday
        // evening. A showing at that moment or later is not due.
        Assert.False(RecapSchedule.IsDue(new DateTime(2026, 6, 8, 9, 0, 0), sundayEvening));
        // On Sunday at noon the latest evening is the previous week's, and the morning's showing
        // already follows it.
        Assert.False(RecapSchedule.IsDue(new DateTime(2026, 6, 7, 12, 0, 0), new DateTime(2026, 6, 7, 9, 0, 0)));
    }

    [Fact]
    public void TuneUpIsDueWeeklyOnlyWhenOnAndSaysWhatItDid()
    {
        var now = new DateTimeOffset(2026, 6, 7, 18, 0, 0, TimeSpan.Zero);

        // A disabled tune-up is never due; when enabled it is due with no last run or with one 7
        // days back, but not 6.
        Assert.False(new TuneUpState().IsDue(now));
        Assert.True(new TuneUpState { Enabled = true }.IsDue(now));
        Assert.False(new TuneUpState { Enabled = true, LastRun = now.AddDays(-6) }.IsDue(now));
        Assert.True(new TuneUpState { Enabled = true, LastRun = now.AddDays(-7) }.IsDue(now));

        Assert.Equal("Nothing to clear · no new fixes", TuneUpState.Summary(0, 0));
        // Sizes use 1024-based units: 5,242,880 is 5 × 1,048,576, giving 5 MB, and 2,254,857,830
        // is about 2.1 × 1,073,741,824. One fix takes the singular.
        Assert.Equal("Freed 5 MB · 1 fix to look at", TuneUpState.Summary(5_242_880, 1));
        Assert.Equal("Freed 2.1 GB · 3 fixes to look at", TuneUpState.Summary(2_254_857_830, 3));
    }

    [Fact]
    public void WorldHomeSortsFixesAndFindsTheFpsGain()
    {
        // The refresh rule belongs only to the gaming list, the drive rule only to the other, and
        // the memory-speed rule to both.
        Assert.True(WorldHome.Belongs("display-below-max-refresh", gaming: true));
        Assert.False(WorldHome.Belongs("display-below-max-refresh", gaming: false));
        Assert.True(WorldHome.Belongs("drive-nearly-full", gaming: false));
        Assert.False(WorldHome.Belongs("drive-nearly-full", gaming: true));
        Assert.True(WorldHome.Belongs("ddr-below-rated-speed", gaming: true));
        Assert.True(WorldHome.Belongs("ddr-below-rated-speed", gaming: false));

        var t = new DateTimeOffset(2026, 6, 1, 20, 0, 0, TimeSpan.Zero);
        // Frames stays null when no fps is given, and such a session plays no part in the gain.
        GameSession Game(string name, int day, double? fps) => new()
        {
            Game = name, Started = t.AddDays(day), Ended = t.AddDays(day).AddHours(1),
            Frames = fps is { } f ? new FrameStats(f, f / 2, 0, 1000, 600) : null,
        };

        // Newest first, as the history keeps them; the first and last by start time are compared.
        Assert.Equal(("Doom", 62.0, 71.0), WorldHome.FpsGain(
            [Game("Doom", 3, 71), Game("Doom", 2, null), Game("Quake", 2, 60.5), Game("Doom", 1, 62), Game("Quake", 1, 60)]));
        // A rise of only 0.5 fps gives null.
        Assert.Null(WorldHome.FpsGain([Game("Quake", 2, 60.5), Game("Quake", 1, 60)]));
    }

    [Fact]
    public void WithRunningMarksStartsAndStopsAndAddsNewApps()
    {
        var then = new DateTime(2026, 5, 1);
        var now = new DateTime(2026, 6, 1, 12, 0, 0);
        InstalledApp[] apps =
        [
            new("Blender", AppCategory.ThreeD) { IsRunning = true, LastUsed = then },
            new("Rhino", AppCategory.ThreeD) { LastUsed = then },
            new("ZBrush", AppCategory.ThreeD) { IsRunning = true, LastUsed = then },
        ];

        // Running entries may be full paths or bare exe names; an exe the catalogue does not know
        // is not added.
        var result = AppCatalog.WithRunning(apps,
            [@"C:\Program Files\Rhino 8\System\Rhino.exe", "ZBrush.exe", @"C:\Program Files\Maxon\Cinema 4D.exe", "notepad.exe"], now);

        Assert.Equal(["Blender", "Cinema 4D", "Rhino", "ZBrush"], result.Select(a => a.Name));
        // An app that stopped running has LastUsed set to now, as does one that starts running.
        Assert.Equal((false, now), (result[0].IsRunning, result[0].LastUsed));
        // A running creative app missing from the list is added with its path, and the result is
        // sorted by name.
        Assert.Equal((true, now, @"C:\Program Files\Maxon\Cinema 4D.exe"), (result[1].IsRunning, result[1].LastUsed, result[1].ExePath));
        Assert.Equal((true, now), (result[2].IsRunning, result[2].LastUsed));
        // An app already marked running keeps its old LastUsed.
        Assert.Equal((true, then), (result[3].IsRunning, result[3].LastUsed));
    }
}
