using Drarimex.Core.Doctor;
using Drarimex.Core.Hardware;

namespace Drarimex.Core.Tests;

public class DoctorTests
{
    private static readonly DateTime Today = new(2026, 6, 1);

    [Fact]
    public void CreatorDesktopGetsItsFindingsAndHealthyDesktopNone()
    {
        var doctor = new DoctorEngine(RuleSet.BuiltIn());

        var findings = doctor.Examine(SampleProfiles.CreatorDesktop(Today), Today);

        Assert.Equal(
            ["display-below-75-refresh", "drive-nearly-full", "gpu-driver-old", "gpu-studio-driver"],
            findings.Select(f => f.RuleId).Order());
        var display = findings.Single(f => f.RuleId == "display-below-75-refresh");
        Assert.Equal(@"\\.\DISPLAY1", display.Subject);
        Assert.Equal(165.0, display.Facts["display.maxHz"]);
        Assert.Equal(FixKind.Automatic, display.Fix.Kind);
        Assert.Equal("set-refresh-rate", display.Fix.Action);
        Assert.Equal("Your display runs at 60 Hz, though it can show 165", display.Title);
        Assert.Equal("C:", findings.Single(f => f.RuleId == "drive-nearly-full").Subject);
        Assert.Equal("Nvidia", findings.Single(f => f.RuleId == "gpu-driver-old").Facts["gpu.vendor"]);

        Assert.Empty(doctor.Examine(SampleProfiles.HealthyDesktop(Today), Today));
    }
}
