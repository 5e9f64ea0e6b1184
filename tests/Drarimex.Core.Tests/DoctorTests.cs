/*
 * The built-in rule set runs over sample hardware profiles at a fixed date, and each test checks
 * the rule ids that fire and the facts, titles and fixes they carry. Condition evaluation,
 * placeholder filling, guide lookup and driver-release parsing are tested directly.
 */
using System.Text.Json;
using Drarimex.Core.Doctor;
using Drarimex.Core.Hardware;

namespace Drarimex.Core.Tests;

public class DoctorTests
{
    /// <summary>
    /// A fixed date keeps age-based rules, such as the old-driver rule, from changing result as
    /// time passes.
    /// </summary>
    private static readonly DateTime Today = new(2026, 6, 1);
    private static readonly DoctorEngine Doctor = new(RuleSet.BuiltIn());

    [Fact]
    public void CreatorDesktopGetsItsFindingsAndHealthyDesktopNone()
    {
        var findings = Doctor.Examine(SampleProfiles.CreatorDesktop(Today), Today);

        Assert.Equal(
            ["display-below-75-refresh", "drive-nearly-full", "gpu-driver-old", "gpu-studio-driver"],
            findings.Select(f => f.RuleId).Order());
        var display = findings.Single(f => f.RuleId == "display-below-75-refresh");
        Assert.Equal(@"\\.\DISPLAY1", display.Subject);
        Assert.Equal(165.0, display.Facts["display.maxHz"]);
        Assert.Equal((FixKind.Automatic, "set-refresh-rate"), (display.Fix.Kind, display.Fix.Action));
        // The title is filled from the finding's facts, the current 60 Hz and the maximum of 165.
        Assert.Equal("Your display runs at 60 Hz, though it can show 165", display.Title);
        Assert.Equal("C:", findings.Single(f => f.RuleId == "drive-nearly-full").Subject);
        Assert.Equal("Nvidia", findings.Single(f => f.RuleId == "gpu-driver-old").Facts["gpu.vendor"]);
        Assert.Equal(Impact.Major, findings[0].Impact);

        Assert.Empty(Doctor.Examine(SampleProfiles.HealthyDesktop(Today), Today));
    }

    [Fact]
    public void MachineAndDriveRulesFireOnTheirOwnFacts()
    {
        // Each change trips one rule: game mode and GPU scheduling off, 16 GB of memory, 2400 MT/s
        // against a rated 3200, 1 module in 2 slots, an HDD system drive, and 120 Hz on a 144 Hz
        // display. 200 GB free of 500 trips no drive rule.
        var pc = SampleProfiles.HealthyDesktop(Today) with
        {
            System = new SystemInfo { GameMode = false, GpuScheduling = false },
            Memory = new MemoryInfo { TotalBytes = 16L << 30, ConfiguredMts = 2400, ReportedMaxMts = 3200, ModuleCount = 1, SlotCount = 2 },
            Drives = [new Hardware.DriveInfo { Letter = "C:", SizeBytes = 500L << 30, FreeBytes = 200L << 30, IsSystem = true, Media = DriveMedia.Hdd }],
            Displays = [new DisplayInfo { DeviceName = "D1", CurrentHz = 120, MaxHz = 144 }],
        };

        var findings = Doctor.Examine(pc, Today);

        Assert.Equal(
            ["ddr-below-rated-speed", "display-below-max-refresh", "game-mode-off", "gpu-scheduling-off",
             "low-memory-for-3d", "single-channel-memory", "system-drive-hdd"],
            findings.Select(f => f.RuleId).Order());
        // Every fix of kind Open must point at one of these four settings or download actions.
        Assert.All(findings.Where(f => f.Fix.Kind == FixKind.Open),
            f => Assert.Contains(f.Fix.Action, new[] { "game-mode-settings", "graphics-settings", "storage-settings", "gpu-driver-download" }));
    }

    [Fact]
    public void EveryGuideFixHasItsGuide()
    {
        var guided = RuleSet.BuiltIn().Rules.Where(r => r.Fix.Kind == FixKind.Guide).ToList();

        Assert.NotEmpty(guided);
        Assert.All(guided, r => Assert.NotEmpty(Guides.For(r.Fix.Action)!.Steps));
        // An automatic action has no guide, so For returns null for it.
        Assert.Null(Guides.For("set-refresh-rate"));
    }

    [Fact]
    public void ConditionsTreatMissingFactsAsFailures()
    {
        var facts = new Dictionary<string, object> { ["a"] = 3.0, ["s"] = "GeForce RTX" };
        // A value is serialized to a JsonElement, as a rule file would hold it, and left null when
        // none is given.
        Condition C(string fact, string op, object? value = null) =>
            new() { Fact = fact, Op = op, Value = value is null ? null : JsonSerializer.SerializeToElement(value) };

        // A missing fact fails every operator, even "ne" and "exists".
        Assert.False(DoctorEngine.Holds(C("missing", "ne", 1), facts));
        Assert.False(DoctorEngine.Holds(C("missing", "exists"), facts));
        // The int list matches the stored 3.0, so numbers compare by value whatever their type.
        Assert.True(DoctorEngine.Holds(C("a", "in", new[] { 1, 3 }), facts));
        // A numeric comparison against a string fact fails rather than throwing.
        Assert.False(DoctorEngine.Holds(C("s", "gt", 1), facts));
        Assert.True(DoctorEngine.Holds(C("s", "contains", "rtx"), facts));
        // An unknown operator throws, while Fill leaves unknown placeholders as written and prints
        // 3.0 as 3.
        Assert.Throws<InvalidDataException>(() => DoctorEngine.Holds(C("a", "equals", 3), facts));
        Assert.Equal("3 of {b}", DoctorEngine.Fill("{a} of {b}", facts));
    }

    [Theory]
    [InlineData("32.0.15.6094", "560.94")]
    [InlineData("31.0.15.5222", "552.22")]
    [InlineData("", null)]
    [InlineData(null, null)]
    [InlineData("32.0.15", null)]
    [InlineData("32.0.x.6094", null)]
    public void NvidiaReleaseComesFromTheLastFiveDigits(string? version, string? release) =>
        Assert.Equal(release, NvidiaDriver.Release(version));
}
