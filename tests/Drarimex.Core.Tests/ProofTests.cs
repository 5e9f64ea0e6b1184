/*
 * Tests the before-and-after proof code: how a single metric's change is scored, which metrics a
 * comparison keeps, how the runner fills a reading through a probe, and how the JSON store orders
 * and protects readings. A fake probe returns fixed timings so the runner's rounding and context
 * keys can be checked exactly.
 */
using Drarimex.Core.Hardware;
using Drarimex.Core.Proof;

namespace Drarimex.Core.Tests;

public class ProofTests : TempFolderTests
{
    private static ProofMetric Metric(string id) => ProofMetric.Get(id);

    /// <summary>
    /// The optional app goes into the context, where the comparison uses it to match app render
    /// times.
    /// </summary>
    private static ProofReading Reading(DateTimeOffset at, Dictionary<string, double> values, string? app = null) => new()
    {
        TakenAt = at,
        Values = values,
        Context = app is null ? new() : new() { ["app"] = app },
    };

    [Fact]
    public void ProofChangeCountsTheRightWayAndIgnoresNoise()
    {
        var startup = new ProofChange(Metric(ProofMetric.Startup), 23, 18);
        // Start-up falls from 23 to 18: (23 − 18) / 23 = 21.74% better, since lower is better
        // here.
        Assert.Equal(21.74, startup.PercentBetter, 2);
        Assert.Equal(ProofTrend.Better, startup.Trend);

        // Memory rising 2% counts as noise and 3% as better; higher is better for memory, worse
        // for render time.
        Assert.Equal(ProofTrend.Same, new ProofChange(Metric(ProofMetric.Memory), 10, 10.2).Trend);
        Assert.Equal(ProofTrend.Better, new ProofChange(Metric(ProofMetric.Memory), 10, 10.3).Trend);
        Assert.Equal(ProofTrend.Worse, new ProofChange(Metric(ProofMetric.CpuRender), 10, 11).Trend);
        // A zero before gives no percentage, so the trend stays Same.
        Assert.Equal(ProofTrend.Same, new ProofChange(Metric(ProofMetric.Refresh), 0, 144).Trend);
    }

    [Fact]
    public void ComparisonLeavesOutWhatOneReadingLacksAndRendersInAnotherApp()
    {
        var at = DateTimeOffset.Now;
        var before = Reading(at, new() { ["startup"] = 40, ["memory"] = 20, ["app-render"] = 70, ["refresh"] = 60 }, "Blender");
        var after = Reading(at.AddHours(1), new() { ["startup"] = 30, ["app-render"] = 60, ["refresh"] = 144 }, "Rhino");

        var changes = ProofComparison.Compare(before, after);

        // Memory is missing after, and app-render was measured in Blender then Rhino, so only two
        // metrics compare.
        Assert.Equal(["startup", "refresh"], changes.Select(c => c.Metric.Id));
        Assert.Equal((60.0, 144.0), (changes[1].Before, changes[1].After));
    }

    [Fact]
    public async Task RunnerTakesAReadingThroughTheProbe()
    {
        var probe = new FakeProbe { Startup = new(DateTimeOffset.Parse("2026-06-01T08:00:00+00:00"), 38.44) };
        var pc = SampleProfiles.CreatorDesktop(new DateTime(2026, 6, 1));
        var steps = new List<string>();

        var reading = await new ProofRunner(probe).TakeAsync(pc, new InlineProgress(steps.Add), startupApps: 5);

        // Values are rounded per metric: 38.44 to 38.4, the 12.346 benchmark to 12.35 for render
        // and 12.3 for memory, 74.46 to 74.5.
        Assert.Equal(38.4, reading["startup"]);
        Assert.Equal("2026-06-01T08:00:00.0000000+00:00", reading.Context["bootAt"]);
        Assert.Equal((12.35, 12.3), (reading["cpu-render"], reading["memory"]));
        Assert.Equal((74.5, "Blender"), (reading["app-render"], reading.Context["app"]));
        // Refresh and free space come from the sample profile; start-up apps is the 5 passed in.
        Assert.Equal((60.0, 5.0, 90.0), (reading["refresh"], reading["startup-apps"], reading["free-space"]));
        Assert.Equal("4800", reading.Context["memoryMts"]);
        Assert.Equal("Rendering a test scene in Blender", steps[^1]);

        // Windows without a timing for the last start: start-up is left out, not zero.
        probe.Startup = null;
        var second = await new ProofRunner(probe).TakeAsync(pc);
        // Missing values read as null, and without a timing no bootAt goes into the context.
        Assert.Null(second["startup"]);
        Assert.False(second.Context.ContainsKey("bootAt"));
        Assert.Null(second["startup-apps"]);
    }

    [Fact]
    public async Task StoreKeepsReadingsOldestFirstAndReadsADamagedFileAsNone()
    {
        var file = Path.Combine(Dir, "proof.json");
        var store = new ProofStore(file);
        Assert.Empty(await store.ListAsync());

        var now = DateTimeOffset.Now;
        await store.AddAsync(Reading(now, new() { ["startup"] = 30 }));
        await store.AddAsync(Reading(now.AddDays(-1), new() { ["startup"] = 40 }));

        // Added newest first, listed oldest first.
        Assert.Equal([40.0, 30.0], (await store.ListAsync()).Select(r => r["startup"]!.Value));

        await File.WriteAllTextAsync(file, "{ not json");
        Assert.Empty(await store.ListAsync());
        // A damaged file lists as empty, but adding refuses with JsonException and leaves the text
        // as it was.
        await Assert.ThrowsAsync<System.Text.Json.JsonException>(() => store.AddAsync(Reading(now, new() { ["startup"] = 20 })));
        Assert.Equal("{ not json", await File.ReadAllTextAsync(file));
    }

    /// <summary>Reports progress straight away, so the steps are all in by the time the reading returns.</summary>
    private sealed class InlineProgress(Action<string> report) : IProgress<string>
    {
        public void Report(string value) => report(value);
    }

    private sealed class FakeProbe : IProofProbe
    {
        public StartupTiming? Startup { get; set; }

        public Task<StartupTiming?> StartupAsync(CancellationToken ct) => Task.FromResult(Startup);

        /// <summary>
        /// Blender is the one app this probe can render in, which is why the runner reports it.
        /// </summary>
        public bool CanRenderIn(InstalledApp app) => app.Name == "Blender";

        public Task<double?> AppRenderSecondsAsync(InstalledApp app, CancellationToken ct) => Task.FromResult<double?>(74.46);

        /// <summary>
        /// Every benchmark reports the same 12.346 so each metric's rounding shows.
        /// </summary>
        public Task<double> RunAsync(Func<double> benchmark, CancellationToken ct) => Task.FromResult(12.346);
    }
}
