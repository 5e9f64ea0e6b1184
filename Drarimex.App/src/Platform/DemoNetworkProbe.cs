/*
 * Produces fixed, repeatable network readings for demonstrations: after a short wait, a spiky
 * router hop, two steady internet hosts and one series per requested region. The only state kept
 * is the Wi-Fi power-saving level, which the setter replaces and the query reflects.
 */
using Drarimex.Core.Network;
using static Drarimex.Core.Network.PingDiagnosis;

namespace Drarimex.App.Platform;

/// <summary>
/// A wifi link that looks like a person's: the router in the next room
/// on channel 6 of a crowded 2.4 GHz band, with spikes on the local hop,
/// while the internet beyond it is fine.
/// </summary>
public sealed class DemoNetworkProbe : INetworkProbe
{
    public async Task<IReadOnlyList<PingResult>> PingAsync(
        IReadOnlyList<PingTarget> regions, CancellationToken ct = default)
    {
        // Cancelling during this pause throws before any result is built, so a caller never
        // receives a partial list.
        await Task.Delay(1800, ct);
        var list = new List<PingResult>
        {
            new(new PingTarget("router", "Your router", "192.168.1.1", 0, PingKind.Router),
                [2, 3, 41, 2, 4, 3, 38, 2, 3, 29]),      // the hop: worst-ever 41 — hogged wifi
            new(Internet[0], SteadyLine(14, 30, 1)),     // the world's fine
            new(Internet[1], SteadyLine(16, 30, 2)),
        };
        var basis = new Dictionary<string, double>
        {
            ["us-east"] = 62, ["us-central"] = 48, ["us-west"] = 71, ["mexico"] = 24,
            ["brazil"] = 138, ["eu-west"] = 141, ["eu-central"] = 155,
            ["asia"] = 172, ["oceania"] = 205,
        };
        // Regions missing from the table get a base of 90; seeds start at 10 plus position, so
        // they never reuse seeds 1 and 2 above and each region keeps its own repeatable series.
        list.AddRange(regions.Select((t, i) =>
            new PingResult(t, SteadyLine(basis.GetValueOrDefault(t.Id, 90), 30, 10 + i))));
        return list;
    }

    public WifiLink Wifi() => new("Casa", 2437, 58, 144.4, 130, "Wi-Fi 6");

    /// <summary>Its own channel (2437 = 6), most of the crowd on 2.4 GHz.</summary>
    public IReadOnlyList<WifiNeighbour> Around() =>
    [
        new("Casa",            2437, 58),            // yours, out here it shows as your own name
        new("Casa",            5180, 47),            // 5G, other room
        new("TOTALPLAY-8F21",  2437, 66),            // ON your channel
        new("INFINITUM5C3A",   2442, 51),
        new("Depto 4B",        2432, 44),
        new("izzi-77D0",       2437, 38),
        new("HP-Print-2A",     2412, 31),
        new("Megacable_5G",    5260, 40),
    ];

    /// <summary>On, at medium power saving, as the demo starts.</summary>
    public bool? PowerSaving() => _powerSaving > 0;

    /// <summary>
    /// Accepts any value without a range check and always returns the previous level, never null.
    /// </summary>
    public int? SetPowerSaving(int value)
    {
        var before = _powerSaving;
        _powerSaving = value;
        return before;
    }

    public void SteadyWifi(bool on)
    {
    }

    int _powerSaving = 2;                        // "Medium power saving" — what a new tablet has

    /// <summary>A steady line with room to move between lows and highs.</summary>
    internal static double?[] SteadyLine(double basis, double spread, int seed)
    {
        // A fixed seed repeats the same numbers every run; each value is basis plus up to spread,
        // rounded to one decimal, so SteadyLine(14, 30, 1) gives ten readings between 14.0 and 44.0.
        var r = new Random(seed);
        return [..Enumerable.Range(0, 10).Select(_ => Math.Round(basis + r.NextDouble() * spread, 1))];
    }
}
