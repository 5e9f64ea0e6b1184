using Drarimex.Core.Audit;
using Drarimex.Core.Games;
using Drarimex.Core.Snapshots;
using Drarimex.Core.Startup;
using Drarimex.Core.Visual;
using Drarimex.Core.WorkModes;

namespace Drarimex.Core.Tests;

public sealed class CoreGapsTests : TempFolderTests
{
    [Fact]
    public void AutoSaveIntervalsSnapToTheLadderAndWaitAWholeInterval()
    {
        Assert.Equal([10, 15, 60], AutoSaveIntervals.Minutes);
        Assert.Equal(10, AutoSaveIntervals.Normalize(0));
        Assert.Equal(15, AutoSaveIntervals.Normalize(20));
        Assert.Equal(60, AutoSaveIntervals.Normalize(45));
        Assert.Equal(60, AutoSaveIntervals.Normalize(600));

        var then = new DateTime(2026, 5, 1, 12, 0, 0);
        Assert.False(AutoSaveIntervals.IsDue(then, then.AddMinutes(14), 15));
        Assert.True(AutoSaveIntervals.IsDue(then, then.AddMinutes(15), 15));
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
        var hot = guard.Feed(start.AddSeconds(190), [new AppSample("Blender", 0.1, 1L << 30, false)], system with { HeatThrottling = true });

        Assert.Equal("Rhino had been working much longer than usual", Assert.Single(busy).Why);
        Assert.Equal("This computer was running hot with Blender open", Assert.Single(hot).Why);
    }

    [Fact]
    public void MarbleIsTheSameForTheSameSeed()
    {
        var a = MarbleGenerator.Generate(64, 36, null);

        Assert.Equal(64 * 36 * 4, a.Length);
        Assert.Equal(a, MarbleGenerator.Generate(64, 36, null));
        Assert.NotEqual(a, MarbleGenerator.Generate(64, 36, 7));
        Assert.All(Enumerable.Range(0, 64 * 36), i => Assert.Equal(255, a[i * 4 + 3]));
    }

    [Fact]
    public void StartupAdviceComesFromTheExeName()
    {
        Assert.Equal(StartupAdvice.CanWait, StartupAdviceBook.For(@"C:\Program Files (x86)\Steam\steam.exe").Advice);
        Assert.Equal(StartupAdvice.Essential, StartupAdviceBook.For(@"C:\Windows\System32\SecurityHealthSystray.exe").Advice);
        Assert.Equal((StartupAdvice.Unknown, (string?)null), StartupAdviceBook.For(@"C:\Tools\something.exe"));
        Assert.Equal((StartupAdvice.Unknown, (string?)null), StartupAdviceBook.For(null));
    }

    [Fact]
    public void UnrealFindFileTriesThePlatformFolders()
    {
        var places = new GamePlaces(Dir, Dir, Dir);
        var pubg = new PubgProfile();
        Assert.Null(pubg.FindFile(places));

        var moved = Write(Path.Combine("TslGame", "Saved", "Config", "Windows", "GameUserSettings.ini"), "[ScalabilityGroups]");
        Assert.Equal(moved, pubg.FindFile(places));

        var own = Write(Path.Combine("TslGame", "Saved", "Config", "WindowsNoEditor", "GameUserSettings.ini"), "[ScalabilityGroups]");
        Assert.Equal(own, pubg.FindFile(places));
    }

    [Fact]
    public void WorkModeSettingsRoundTripAndKeepDefaultsForMissingKeys()
    {
        var store = new WorkModeStore(Dir);
        Assert.True(store.LoadSettings() is { Games: true, Creative: true, RaisePriority: true, PowerPlan: true, QuietBackground: true, ExcludedApps.Count: 0 });

        var changed = store.LoadSettings() with
        {
            Creative = false,
            ExcludedApps = ["Blender"],
            PriorityChoices = new() { ["Blender|Rhino"] = ["Rhino"] },
        };
        store.SaveSettings(changed);
        var back = store.LoadSettings();
        Assert.False(back.Creative);
        Assert.Contains("Blender", back.ExcludedApps);
        Assert.Equal(["Rhino"], back.PriorityChoices["Blender|Rhino"]);

        File.WriteAllText(Path.Combine(Dir, "workmode-settings.json"), """{ "Games": false }""");
        Assert.True(store.LoadSettings() is { Games: false, Creative: true, PowerPlan: true });
    }
}
