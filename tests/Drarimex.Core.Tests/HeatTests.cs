/*
 * Exercises the gaming heat code: a recorder that averages sensor readings into a rated session,
 * JSON stores for sessions, frame history and yearly totals, a PresentMon CSV reader, the FPS
 * trend, the heat summary, the nvidia-smi parser and the alert watch. The tests share a fixed
 * start time and a reading builder, and the store test works in Dir from TempFolderTests.
 */
using Drarimex.Core.Recap;
using Drarimex.Core.Sensors;

namespace Drarimex.Core.Tests;

public class HeatTests : TempFolderTests
{
    /// <summary>
    /// Fixed and in UTC so each run sees the same times; its year matches the year-2026.json file
    /// the store test opens.
    /// </summary>
    private static readonly DateTimeOffset Start = new(2026, 6, 1, 20, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// A null gpuUse leaves out the card part entirely; cpuHot and the busiest-thread value default
    /// to false and 50.
    /// </summary>
    private static HeatReading Reading(double? gpuUse, double? temp = 70, GpuLimit limits = GpuLimit.None, bool? cpuHot = false, double? thread = 50) =>
        new(DateTime.Now, 40, 120, 3000, cpuHot,
            gpuUse is null ? null! : new GpuReading(temp, 1800, 2100, 200, 220, gpuUse, 60, limits), thread);


    [Fact]
    public void RecorderAveragesTheReadingsAndTheSessionIsRatedInOrder()
    {
        var recorder = new GameSessionRecorder("Fortnite", Start);
        recorder.Add(Reading(92, temp: 70));
        recorder.Add(Reading(null));
        recorder.Add(Reading(96, temp: 80));
        var session = recorder.Finish(Start.AddMinutes(30));

        // (92 + 96) / 2 = 94: the card-less reading is skipped in the average but still counted in
        // Readings.
        Assert.Equal(94, session.GpuUseAvg);
        Assert.Equal(80, session.GpuTempPeak);
        Assert.Equal(3, session.Readings);
        Assert.Equal(TimeSpan.FromMinutes(30), session.Length);
        Assert.Equal(GameRating.GpuMaxed, session.Rating);
        Assert.Equal("Working at full power", session.Headline);

        // Heat comes first, then the frames measured, then the card's load.
        recorder.Add(Reading(95, limits: GpuLimit.Thermal));
        // The thermal limit outranks a load that would otherwise read as GpuMaxed.
        Assert.Equal(GameRating.TooHot, recorder.Finish(Start.AddMinutes(31)).Rating);
        // Each with-copy gets its Rating worked out again, and frame stats here rank above the 94%
        // load.
        Assert.Equal(GameRating.Struggling, (session with { Frames = new FrameStats(90, 20, 0, 1000, 10) }).Rating);
        // At 60% card load a 90% busiest thread means CpuLimited; with the readings' own 50, the
        // next line gets Headroom.
        Assert.Equal(GameRating.CpuLimited, (session with { GpuUseAvg = 60, BusiestThreadAvg = 90 }).Rating);
        Assert.Equal(GameRating.Headroom, (session with { GpuUseAvg = 60 }).Rating);
        Assert.Equal(GameRating.Unknown, (session with { GpuUseAvg = null }).Rating);
    }

    [Fact]
    public void StoresKeepSessionsNewestFirstAndEachMeasuredSittingOnce()
    {
        var sessions = new GameSessionStore(Path.Combine(Dir, "game-sessions.json"));
        var fps = new FpsHistoryStore(Path.Combine(Dir, "fps-history.json"));
        var first = new GameSession { Game = "Roblox", Started = Start, Ended = Start.AddMinutes(20), Frames = new FrameStats(141.26, 90.04, 1, 1000, 1200) };
        var second = new GameSession { Game = "Minecraft", Started = Start.AddHours(1), Ended = Start.AddHours(2) };

        sessions.Add(first);
        sessions.Add(second);
        // The second session has no frame stats and the repeat of the first is already stored, so
        // one point remains.
        fps.Add([first, second]);
        fps.Add([first]);

        Assert.Equal(["Minecraft", "Roblox"], sessions.Load().Select(s => s.Game));
        // 141.26 rounds to 141.3, 90.04 to 90, and 20 is the sitting's length in minutes.
        Assert.Equal([new FpsPoint("Roblox", first.Ended, 141.3, 90, 20)], fps.Load());

        // A locked file is left as it is, not written over with only the newest item.
        using (File.Open(Path.Combine(Dir, "game-sessions.json"), FileMode.Open, FileAccess.Read, FileShare.None))
            Assert.Throws<IOException>(() => sessions.Add(first));
        // The year file exists by now, or FileMode.Open would throw; this store's Add returns
        // quietly against the lock, and the total below stays 2.
        using (File.Open(Path.Combine(Dir, "year-2026.json"), FileMode.Open, FileAccess.Read, FileShare.None))
            new YearStatsStore(Dir).Add(first);
        using (File.Open(Path.Combine(Dir, "fps-history.json"), FileMode.Open, FileAccess.Read, FileShare.None))
            Assert.Throws<IOException>(() => fps.Add([first with { Ended = Start.AddDays(1) }]));
        Assert.Equal(2, sessions.Load().Count);
        Assert.Single(fps.Load());
        Assert.Equal(2, new YearStatsStore(Dir).Load(2026).Sessions);

        File.WriteAllText(Path.Combine(Dir, "game-sessions.json"), "{broken");
        Assert.Empty(sessions.Load());
    }

    [Fact]
    public void PresentMonReaderMeasuresTheBusiestChainAndCountsStutters()
    {
        var reader = new PresentMonReader();
        reader.Line("Application,SwapChainAddress,MsBetweenPresents");
        // Chain 0xA gets 300 frames at 10 ms plus one 60 ms stutter, 0xB only 50; the last, short
        // line lacks a frame time and isn't counted.
        for (var i = 0; i < 300; i++) reader.Line("game.exe,0xA,10");
        reader.Line("game.exe,0xA,60");
        for (var i = 0; i < 50; i++) reader.Line("game.exe,0xB,5");
        reader.Line("game.exe,0xA");

        var stats = reader.Build()!;

        Assert.Equal(301, stats.Frames);
        Assert.Equal(1, stats.Stutters);
        // 301 frames over 300 × 10 + 60 = 3060 ms gives 301 / 3.06 ≈ 98.4 fps.
        Assert.Equal(98.4, stats.AvgFps);
        Assert.Equal("Stuttery", stats.Smoothness);
        Assert.Equal(92, reader.CurrentFps);

        var few = new FrameStatsBuilder();
        for (var i = 0; i < 299; i++) few.Add(10);
        few.Add(2000);
        Assert.Null(few.Build());
    }

    [Fact]
    public void FpsTrendComparesTheLastSessionsAndTheLatestChange()
    {
        var points = Enumerable.Range(0, 8)
            .Select(i => new FpsPoint("Fortnite", Start.AddDays(i), i < 4 ? 60 : 72, 40, 30)).ToList();

        // The marker falls between the 60 fps days 0–3 and the 72 fps days 4–7; 72 over 60 is the
        // 20% both sentences report, and the mean of all eight is 66.
        var trend = FpsTrend.Of(points, [new FpsMarker(Start.AddDays(3.5), "the driver update")]);

        Assert.Equal(8, trend.Sessions);
        Assert.Equal(66, trend.Average);
        Assert.Equal("Your last sessions ran 20% faster than the ones before.", trend.Summary);
        Assert.StartsWith("Since the driver update on ", trend.SinceChange);
        Assert.EndsWith(": 20% more frames a second.", trend.SinceChange);
        Assert.Null(FpsTrend.Of(points, [new FpsMarker(Start.AddDays(9), "later")]).SinceChange);
        Assert.Equal("2 sessions so far. A few more and the trend shows.", FpsTrend.Of(points.Take(2).ToList(), []).Summary);
        Assert.Equal("No sessions measured yet.", FpsTrend.Of([], []).Summary);
    }

    [Fact]
    public void HeatSummaryComparesTheProcessorClockOnlyWhileItWasBusy()
    {
        // Ten busy readings at a steady clock, then the processor goes idle and clocks down.
        var readings = Enumerable.Range(0, 15)
            .Select(i => new HeatReading(DateTime.Now.AddSeconds(i), i < 10 ? 90 : 5, i < 10 ? 120 : 30, 3000, false, null!)).ToList();

        var summary = HeatAnalyzer.Summarise(readings);

        // The five idle readings at the end don't pull the end clock below the start, and no
        // warning is raised.
        Assert.Equal((3600.0, 3600.0), (summary.CpuLoadedStartMhz, summary.CpuLoadedEndMhz));
        Assert.DoesNotContain(summary.Verdicts, v => v.Tone == HeatTone.Warning);
    }

    [Fact]
    public void NvidiaSmiParsesTheNumbersAndFoldsTheReasons()
    {
        // '220.00' parses to 220, '[N/A]' to null, and Active in the second and fourth reason
        // columns folds into PowerCap and Thermal.
        var gpu = NvidiaSmi.Parse("65, 1800, 2100, 180.5, 220.00, 97, [N/A], Not Active, Active, Not Active, Active, Not Active, Not Active\n")!;

        Assert.Equal(new GpuReading(65, 1800, 2100, 180.5, 220, 97, null, GpuLimit.PowerCap | GpuLimit.Thermal), gpu);
        // The third and sixth reasons both fold into the one PowerBrake flag.
        Assert.Equal(GpuLimit.PowerBrake,
            NvidiaSmi.Parse("65, 1800, 2100, 180, 220, 97, 60, Not Active, Not Active, Active, Not Active, Not Active, Active")!.Limits);
        Assert.Null(NvidiaSmi.Parse("No devices were found"));
        Assert.Null(NvidiaSmi.Parse(""));
    }

    [Fact]
    public void HeatWatchAlertsOnceALevelHoldsAndAgainOnlyWhenWorse()
    {
        var watch = new HeatWatch();
        HeatAlert? Feed(double temp, int minute) => watch.Feed(Reading(95, temp, cpuHot: null), Start.AddMinutes(minute));

        Assert.Null(Feed(86, 0));
        Assert.Null(Feed(86, 1));
        // 86 °C fires Hot only on the third reading, two minutes after it began; a fourth reading
        // at the same level stays quiet.
        Assert.Equal(HeatLevel.Hot, Feed(86, 2)?.Level);
        Assert.Null(Feed(86, 3));
        Assert.Null(Feed(91, 4));
        var danger = Feed(91, 5)!;
        Assert.Equal("Your graphics card is at 91 °C", danger.Title);
        Assert.Equal(4, danger.Steps.Count);
        // Within Danger, 92 brings no repeat but 94 does.
        Assert.Null(Feed(92, 6));
        Assert.Equal(HeatLevel.Danger, Feed(94, 7)?.Level);

        var cpu = new HeatWatch();
        var hot = Reading(null, cpuHot: true);
        Assert.Null(cpu.Feed(hot, Start));
        Assert.Null(cpu.Feed(hot, Start.AddMinutes(1)));
        // The processor's hot flag also fires on the third reading and names the processor as the
        // part.
        Assert.Equal("processor", cpu.Feed(hot, Start.AddMinutes(2))?.Part);
    }
}
