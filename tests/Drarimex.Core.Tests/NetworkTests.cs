/*
 * Checks the network advice logic: ping diagnosis from router, internet and region results, Wi-Fi
 * checks against a neighbour scan, home-router steps and grades, router naming from UPnP XML or
 * web pages, and shared-drive verdicts. The tests build fixed sample data once and call the static
 * entry points directly.
 */
using Drarimex.Core.Network;

namespace Drarimex.Core.Tests;

public class NetworkTests
{
    /// <summary>
    /// Uses the name as both id and label; a null sample is a lost ping, as the all-null Cloudflare
    /// result below shows.
    /// </summary>
    private static PingResult R(string name, PingKind kind, params double?[] samples) =>
        new(new PingTarget(name, name, "host", 443, kind), samples);

    private static readonly PingResult[] Internet = [R("Cloudflare", PingKind.Internet, 14, 15, 16, 14)];

    /// <summary>The demo's spiky router hop: median 3 ms, but jumping by about 20.</summary>
    private static readonly PingResult SpikyRouter = R("router", PingKind.Router, 2, 3, 41, 2, 4, 3, 38, 2, 3, 29);

    /// <summary>
    /// 2437 MHz is 2.4 GHz channel 6; 58 is the signal percent the signal check reports.
    /// </summary>
    private static readonly WifiLink Casa = new("Casa", 2437, 58, 144.4, 130, "Wi-Fi 6");

    /// <summary>The demo's air: its own name on 5 GHz too, four neighbours on or near channel 6.</summary>
    private static readonly WifiNeighbour[] Around =
    [
        new("Casa", 2437, 58), new("Casa", 5180, 47), new("TOTALPLAY-8F21", 2437, 66), new("INFINITUM5C3A", 2442, 51),
        new("Depto 4B", 2432, 44), new("izzi-77D0", 2437, 38), new("HP-Print-2A", 2412, 31), new("Megacable_5G", 5260, 40),
    ];

    [Fact]
    public void PingDiagnosisBlamesAnUnevenRouterOnWifiOrCable()
    {
        PingResult[] results = [SpikyRouter, .. Internet, R("Mexico", PingKind.Region, 24, 25, 26)];

        // The same results blame Wi-Fi or the router link depending only on onWifi.
        Assert.Equal("Your Wi-Fi is the weak link", PingDiagnosis.Of(results, onWifi: true).Title);
        Assert.Equal("The link to your router is uneven", PingDiagnosis.Of(results, onWifi: false).Title);
    }

    [Fact]
    public void PingDiagnosisNamesTheClosestRegionOrNoInternet()
    {
        var router = R("router", PingKind.Router, 1, 1, 1, 1);
        var (title, advice) = PingDiagnosis.Of(
            [router, .. Internet, R("Brazil", PingKind.Region, 150, 152, 151), R("Mexico", PingKind.Region, 40, 41, 40)], true);

        Assert.Equal("Your connection is ready for online games", title);
        // The nearer region, Mexico at 40 ms, is named over Brazil at about 150.
        Assert.Contains("Mexico at 40 ms", advice);
        // Every internet sample lost means no internet, even with the router answering.
        Assert.Equal("No internet connection",
            PingDiagnosis.Of([router, R("Cloudflare", PingKind.Internet, null, null)], true).Title);
    }

    [Fact]
    public void WifiCheckFindsTheFasterBandTheCrowdAndTheQuietestChannel()
    {
        var checks = Wifi.Check(Casa, Around);

        // Casa's own entry at 5180 MHz makes the band check a problem; the four others sit at
        // 2432–2442 MHz near channel 6, the printer on 2412 (channel 1) isn't counted, and nothing
        // is on channel 11 at 2462.
        Assert.Equal(["band", "crowding", "signal"], checks.Select(c => c.Id));
        Assert.Equal(WifiCheckState.Problem, checks[0].State);
        Assert.Contains("on 5 GHz, here at 47% signal", checks[0].Text);
        Assert.Equal("Crowded channel (4 other networks)", checks[1].Title);
        Assert.Contains("Channel 11 is the quietest here", checks[1].Text);
        Assert.Equal("Fair signal (58%)", checks[2].Title);
    }

    [Fact]
    public void WifiCheckWithoutTheScanSaysSoAndStillJudgesTheLink()
    {
        var checks = Wifi.Check(new WifiLink("Casa", 5180, 30, 0, 0, ""), null);

        // Without a scan the weak signal leads the list and crowding becomes advice.
        Assert.Equal(["signal", "crowding", "band"], checks.Select(c => c.Id));
        Assert.Equal("Weak signal (30%)", checks[0].Title);
        Assert.Equal(("Nearby networks not checked", WifiCheckState.Advice), (checks[1].Title, checks[1].State));
        Assert.Equal("On the fast 5 GHz band", checks[2].Title);
    }

    [Fact]
    public void HomeNetworkStepsFollowTheRouterTheBusyLineAndTheAir()
    {
        var router = new RouterInfo("192.168.1.1", "TP-Link", "Archer AX55");
        var steps = HomeNetwork.Steps(new HomeNetworkReport(router, new BusyTest(14, 182, 96, 312, 38), 14, Casa, Around));

        Assert.Equal(["qos", "channel", "firmware"], steps.Select(s => s.Id));
        Assert.Equal("Turn on QoS (grade C when busy)", steps[0].Title);
        Assert.Contains("Advanced › QoS", steps[0].Text);
        // 281 and 34 match 90% of the busy test's 312 and 38 Mbps, rounded.
        Assert.Contains("281 Mbps down and 34 Mbps up", steps[0].Text);
        Assert.Equal("Set the 2.4 GHz channel to 11", steps[1].Title);

        // A report with nothing measured still yields the fine and firmware steps.
        Assert.Equal(["fine", "firmware"], HomeNetwork.Steps(new HomeNetworkReport(null!, null!, null, null!, null!)).Select(s => s.Id));
    }

    [Fact]
    public void GradeBoundariesAreExclusive()
    {
        // Each boundary value lands in the lower grade, so exactly 5 is A, not A+; NaN grades F.
        Assert.Equal(["A+", "A", "B", "C", "D", "F", "F"],
            new[] { 4.9, 5, 45, 60, 200, 400, double.NaN }.Select(HomeNetwork.Grade));
    }

    [Fact]
    public void RouterIsNamedFromItsDescriptionOrItsPages()
    {
        const string xml = """
            <root xmlns="urn:schemas-upnp-org:device-1-0"><device>
              <manufacturer>TP-Link</manufacturer><modelName>Archer</modelName><modelNumber>AX55</modelNumber>
            </device></root>
            """;
        Assert.Equal(("TP-Link", "Archer AX55"), HomeNetwork.ParseDescription(xml));
        // Cut-off XML gives two nulls rather than throwing.
        Assert.Equal((null, null), HomeNetwork.ParseDescription("<root><device>"));

        Assert.Equal(("ASUS Login", null), HomeNetwork.BrandIn("<html><title>ASUS Login</title></html>", []));
        // A generic Login title falls back to the realm header, giving the brand in its own
        // casing.
        Assert.Equal(("Netgear", null), HomeNetwork.BrandIn("<html><title>Login</title></html>", ["Basic realm=\"NETGEAR R7000\""]));
        // With no page at all, a header alone still names the brand.
        Assert.Equal(("ASUS", null), HomeNetwork.BrandIn(null!, ["asuswrt"]));
    }

    [Fact]
    public void SharedDriveVerdictsFollowTheTypicalTime()
    {
        static string Verdict(bool reached, params int[] ms) =>
            new SharedDriveResult("P:", @"\\nas\p", [.. ms.Select(m => TimeSpan.FromMilliseconds(m))], reached).Verdict;

        Assert.Equal("Fast", Verdict(true, 38, 41, 52));
        // The middle time, 120 ms, sets the verdict, not the 900 ms outlier.
        Assert.Equal("Fine", Verdict(true, 30, 120, 900));
        Assert.Equal("Slow", Verdict(true, 640, 910, 720));
        Assert.Equal("Very slow", Verdict(true, 2000));
        Assert.Equal("Not reachable", Verdict(false, 20));
        // Reached but with no timings still counts as not reachable.
        Assert.Equal("Not reachable", Verdict(true));
    }
}
