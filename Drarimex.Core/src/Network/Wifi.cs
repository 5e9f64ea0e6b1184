/*
 * Works out a Wi-Fi link's band and channel from its centre frequency, and turns the link plus an
 * optional list of nearby networks into findings for display. BandOf is the root of it all:
 * ChannelOf, Block and Overlaps derive from it. Check uses Overlaps to decide which neighbours
 * crowd the link, and Quietest24 to name a better 2.4 GHz channel. Nothing is kept between calls.
 */
namespace Drarimex.Core.Network;

/// <summary>Which WiFi band a frequency is on.</summary>
public enum WifiBand
{
    /// <summary>
    /// Declaration order matters: Check compares bands with &gt;, so Unknown &lt; Ghz24 &lt; Ghz5
    /// &lt; Ghz6, and a "higher band" means a later member.
    /// </summary>
    Unknown,
    Ghz24,
    Ghz5,
    Ghz6,
}

/// <summary>The network this PC is joined to.</summary>
/// <param name="Ssid">Network name.</param>
/// <param name="FrequencyMhz">Centre frequency; determines band and channel.</param>
/// <param name="SignalPercent">Signal strength as Windows reports it, 0 to 100.</param>
/// <param name="RxMbps">Negotiated receive rate in Mbps.</param>
/// <param name="TxMbps">Negotiated transmit rate in Mbps.</param>
/// <param name="Standard">PHY type, for example 802.11ax.</param>
public sealed record WifiLink(string Ssid, int FrequencyMhz, int SignalPercent, double RxMbps, double TxMbps, string Standard)
{
    /// <summary>The band the frequency falls in.</summary>
    public WifiBand Band => Wifi.BandOf(FrequencyMhz);

    /// <summary>The channel number, or 0 if it is none we recognise.</summary>
    public int Channel => Wifi.ChannelOf(FrequencyMhz);
}

/// <summary>A network in range that is not ours.</summary>
/// <param name="Ssid">Network name.</param>
/// <param name="FrequencyMhz">Centre frequency, determines band and channel.</param>
/// <param name="SignalPercent">Signal strength as Windows reports it, 0 to 100.</param>
public sealed record WifiNeighbour(string Ssid, int FrequencyMhz, int SignalPercent)
{
    /// <summary>The band the frequency falls in.</summary>
    public WifiBand Band => Wifi.BandOf(FrequencyMhz);

    /// <summary>The channel number, or 0 if it is none we recognise.</summary>
    public int Channel => Wifi.ChannelOf(FrequencyMhz);
}

/// <summary>One finding about a Wi-Fi link: what it is, a headline, the advice and how bad it is.</summary>
public sealed record WifiCheck(string Id, string Title, string Text, WifiCheckState State);

/// <summary>Channel maths and the checks the Wi-Fi health page shows that need nothing but
/// the link and the neighbours - no registry, no tool. Static and deliberately dull, so the
/// lesson behind each number stays in one testable place.</summary>
public static class Wifi
{
    /// <summary>The band a centre frequency (MHz) sits in; Unknown if it sits in none we know.</summary>
    public static WifiBand BandOf(int mhz) =>
        mhz >= 2400 && mhz < 2500 ? WifiBand.Ghz24 :
        mhz >= 5150 && mhz < 5925 ? WifiBand.Ghz5 :
        mhz >= 5925 && mhz < 7200 ? WifiBand.Ghz6 :
        WifiBand.Unknown;

    /// <summary>The channel number a centre frequency stands for.</summary>
    public static int ChannelOf(int mhz) => BandOf(mhz) switch
    {
        WifiBand.Ghz24 => mhz == 2484 ? 14 : (mhz - 2407) / 5,
        WifiBand.Ghz5 => (mhz - 5000) / 5,
        WifiBand.Ghz6 => (mhz - 5950) / 5,
        _ => 0,
    };

    public static string BandName(WifiBand b) => b switch
    {
        WifiBand.Ghz24 => "2.4 GHz",
        WifiBand.Ghz5 => "5 GHz",
        WifiBand.Ghz6 => "6 GHz",
        _ => "unknown band",
    };

    /// <summary>Whether two centre frequencies take turns on the air - the same band and a
    /// channel block. On 2.4 it's any neighbour closer than 25 MHz (five channels), which is
    /// why 1, 6 and 11 don't overlap; on 5 and 6 it's the same 80 MHz block.</summary>
    public static bool Overlaps(int mhzA, int mhzB)
    {
        // Both frequencies must fall in the same known band. 2462 and 5180 never overlap, and
        // neither do two frequencies that sit outside every band.
        WifiBand a = BandOf(mhzA);
        if (a != BandOf(mhzB) || a == WifiBand.Unknown)
        {
            return false;
        }
        if (a == WifiBand.Ghz24)
        {
            // 2.4 GHz channels are 5 MHz apart. 2412 (channel 1) and 2437 (channel 6) are exactly
            // 25 MHz apart and don't overlap, while 2412 and 2432 (channel 5) are 20 apart and do.
            return Math.Abs(mhzA - mhzB) < 25;
        }
        // Block is (channel - 36) / 16 on 5 GHz and (channel - 1) / 16 on 6 GHz. Channels 36 and
        // 48 both give block 0 and overlap, while 52 gives block 1.
        return Block(mhzA) == Block(mhzB);
    }

    /// <summary>The 80 MHz block a channel sits in, counted from the band's first channel.</summary>
    private static int Block(int mhz) => BandOf(mhz) == WifiBand.Ghz5
        ? (ChannelOf(mhz) - 36) / 16
        : (ChannelOf(mhz) - 1) / 16;

    /// <summary>The checks for one link, worst first. <paramref name="around"/> is what the
    /// air around is doing now - null when Windows wouldn't say (it only tells apps with the
    /// Location switch on, which Drarimex doesn't turn on for it), in which case that finding
    /// is missing rather than empty, because a list that finds no crowding says so.</summary>
    public static IReadOnlyList<WifiCheck> Check(
        WifiLink link, IReadOnlyList<WifiNeighbour>? around)
    {
        var checks = new List<WifiCheck>();

        // The band the adapter is on. Many routers put everything on one name, and an adapter
        // tuned to 2.4 GHz then sits on the slow, crowded, short-range band. The same SSID
        // heard on a higher band is the router telling us there is a faster choice.
        WifiNeighbour? fivePlus = around?.Where(
                n => n.Ssid == link.Ssid && n.Band > link.Band && n.Band != WifiBand.Unknown)
            .OrderByDescending(n => n.SignalPercent)
            .FirstOrDefault();
        // fivePlus is the strongest neighbour with the link's SSID on a later band. It is null
        // when around is null or nothing matched, and that turns the Problem into general Advice.
        if (link.Band == WifiBand.Ghz24)
        {
            checks.Add(fivePlus is not null
                ? new WifiCheck("band", "On the slow 2.4 GHz band", $"Your router also offers {link.Ssid} on {BandName(fivePlus.Band)}, here at {fivePlus.SignalPercent}% signal: several times faster and far less crowded. In Device Manager, open your Wi-Fi adapter › Advanced and set Preferred Band to {BandName(fivePlus.Band)} (Band Preference on some adapters).", WifiCheckState.Problem)
                : new WifiCheck("band", "On the slow 2.4 GHz band", "2.4 GHz reaches far but is slow and crowded. If your router can do 5 GHz, turn it on in the router's settings (often called dual band) or give it its own name, then connect to it.", WifiCheckState.Advice));
        }
        else if (link.Band != WifiBand.Unknown)
        {
            // A 5 or 6 GHz link is always Good here. An Unknown band adds no band finding, so the
            // list then has two entries.
            checks.Add(new WifiCheck("band", "On the fast " + BandName(link.Band) + " band", "The best band for games and big downloads.", WifiCheckState.Good));
        }

        // Signal is the one reading Windows gives us (0 to 100): below about 65% the adapter
        // is running at a step down and resending, which is what a game feels as stutter.
        checks.Add(link.SignalPercent switch
        {
            < 40 => new WifiCheck("signal", $"Weak signal ({link.SignalPercent}%)", $"The adapter slows down and resends at this strength, which games feel as lag spikes. Move the router up and into the open (not in a cabinet or behind the TV), bring the PC closer, or add a mesh point or a network cable.", WifiCheckState.Problem),
            < 65 => new WifiCheck("signal", $"Fair signal ({link.SignalPercent}%)", "Usable, but walls and other devices push it into spikes at busy times. Moving the router higher and out in the open usually helps.", WifiCheckState.Advice),
            _ => new WifiCheck("signal", $"Strong signal ({link.SignalPercent}%)", "The router is close enough for full speed.", WifiCheckState.Good),
        });

        // Crowding: a neighbour only counts when it overlaps *and* reaches us.
        if (around is null)
        {
            checks.Add(new WifiCheck("crowding", "Nearby networks not checked", "Windows only lists the networks around you when location is on: Settings › Privacy & security › Location, and let desktop apps use it. Drarimex doesn't use or keep your location.", WifiCheckState.Advice));
        }
        else
        {
            // Only networks with another name, at least 30% signal and an overlapping frequency
            // count. A same-channel neighbour at 20% is ignored.
            List<WifiNeighbour> crowding = around.Where(n =>
                n.Ssid != link.Ssid && n.SignalPercent >= 30
                && Overlaps(n.FrequencyMhz, link.FrequencyMhz)).ToList();
            // Four or more crowding networks is a Problem. Three reads "Quiet channel (3 other
            // networks)", one uses the singular, none reads "Channel to yourself", and all of
            // these are Good.
            if (crowding.Count >= 4)
            {
                // On 2.4 GHz the advice names the channel Quietest24 picks over the whole
                // neighbour list, not only the crowding ones.
                string also = link.Band == WifiBand.Ghz24
                    ? (Quietest24(around, link.Ssid) is int quiet
                        ? $" Channel {quiet} is the quietest here: choose it in the router's Wi-Fi settings." : "")
                    : " Choose another channel, or Auto, in the router's Wi-Fi settings.";
                checks.Add(new WifiCheck("crowding", $"Crowded channel ({crowding.Count} other networks)", $"Your router shares channel {link.Channel} with {crowding.Count} nearby networks, and they take turns to talk.{also}", WifiCheckState.Problem));
            }
            else
            {
                checks.Add(new WifiCheck("crowding", crowding.Count == 0 ? "Channel to yourself" : $"Quiet channel ({crowding.Count} other {(crowding.Count == 1 ? "network" : "networks")})", $"Channel {link.Channel} isn't crowded by your neighbors' Wi-Fi.", WifiCheckState.Good));
            }
        }

        // Sorting uses WifiCheckState's numeric order and is stable, so findings with equal state
        // keep the band, signal, crowding order.
        return checks.OrderByDescending(c => c.State).ToList();
    }

    /// <summary>The least crowded of 1, 6 and 11 near us, weighing each other 2.4 GHz network
    /// within five channels by its signal.</summary>
    public static int? Quietest24(IReadOnlyList<WifiNeighbour> around, string mine)
    {
        // Each candidate scores the summed signal of other-name 2.4 GHz networks fewer than five
        // channels away, with no 30% floor. With neighbours on 3 at 60% and 9 at 40%, channel 1
        // scores 60, 6 scores 100 and 11 scores 40, so 11 wins. OrderBy is stable, so ties and an
        // empty list give 1.
        int[] candidates = { 1, 6, 11 };
        return candidates.OrderBy(ch => around.Where(n =>
                n.Ssid != mine && n.Band == WifiBand.Ghz24
                && Math.Abs(n.Channel - ch) < 5).Sum(n => n.SignalPercent)).First();
    }
}
