/*
 * Turns home network measurements into a letter grade and an ordered list of plain-language router
 * steps. Router identity comes from three sources: a device description XML parsed into maker and
 * model, a web page title checked against the guide keywords, or a word scan over extra text.
 * GuideFor then maps maker and model to a RouterGuide, whose menu paths fill in the steps. Steps
 * reads the busy-line result, the Wi-Fi link and the neighbouring networks from one report and
 * adds QoS, channel, 5 GHz, device-count and firmware advice, with Quietest5 choosing a 5 GHz
 * channel. The only shared state is the two read-only tables Guides and BrandWords, and the list
 * order in both decides which brand wins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace Drarimex.Core.Network
{
    public static class HomeNetwork
    {
        /// <summary>
        /// Upper bounds are exclusive, so 5 ms is A rather than A+ and 45 ms falls to B; anything
        /// from 400 ms up gets F, and so does NaN, since every comparison with it fails.
        /// </summary>
        public static string Grade(double addedMs)
        {
            if (addedMs < 5) { return "A+"; }
            if (addedMs < 30) { return "A"; }
            if (addedMs < 60) { return "B"; }
            if (addedMs < 200) { return "C"; }
            if (addedMs < 400) { return "D"; }
            return "F";
        }

        public static RouterGuide GuideFor(RouterInfo router)
        {
            if (router == null) { return null; }
            // Maker and model are joined with a space, so when both are null or empty the text is
            // just " ", which the next check turns into null.
            var text = (router.Maker + " " + router.Model).ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(text)) { return null; }
            // The first guide in list order with a matching keyword wins, so "tp-link deco x20"
            // gets TP-Link Deco rather than TP-Link. The keyword "fast" alone goes through a
            // pattern: at a word start, an f, an optional @, then st, optional whitespace and a
            // digit, as in "f@st 3890"; the other keywords are plain substrings.
            return Guides.FirstOrDefault(g => g.Keywords.Any(k =>
                k == "fast" ? Regex.IsMatch(text, @"\bf@?st\s?\d") : text.Contains(k)));
        }

        public static (string Maker, string Model) ParseDescription(string xml)
        {
            try
            {
                // Elements are matched by local name only, so any namespace is ignored; the first
                // device element anywhere in the tree is used, and only its direct children are
                // read.
                var doc = XDocument.Parse(xml);
                var device = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "device");
                if (device == null) { return (null, null); }

                string Field(string name)
                {
                    // Missing, empty and whitespace-only fields all become null.
                    var value = device.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim();
                    return string.IsNullOrEmpty(value) ? null : value;
                }

                var maker = Field("manufacturer");
                var model = Field("modelName");
                var number = Field("modelNumber");
                // The number is appended only when the name doesn't already contain it and the
                // number has a letter: "Archer" with "AX55" becomes "Archer AX55", while a purely
                // numeric "1" is left off.
                if (model != null && number != null && !model.Contains(number, StringComparison.OrdinalIgnoreCase)
                    && number.Any(char.IsLetter))
                {
                    model = model + " " + number;
                }
                // friendlyName stands in only when there is no model name; a model number on its
                // own is never used as the model.
                model ??= Field("friendlyName");
                // Both values go through Clean, so text longer than 60 characters after collapsing
                // whitespace comes back as null.
                return (Clean(maker), Clean(model));
            }
            catch (XmlException)
            {
                // Malformed XML gives the same empty pair as a description with no device element.
                return (null, null);
            }
        }

        public static string BrandInTitle(string html)
        {
            // The lazy, single-line match takes the first title even when it spans lines; a page
            // without one gives null.
            var match = Regex.Match(html, "<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!match.Success) { return null; }
            var title = WebUtility.HtmlDecode(match.Groups[1].Value).Trim();
            // The whole decoded title is returned, not a brand name, and only when GuideFor finds
            // a guide keyword in it; with the title as maker and no model, the search text is the
            // lowercased title and a space.
            return Clean(GuideFor(new RouterInfo("", title, null)) == null ? null : title);
        }

        public static (string Maker, string Model) BrandIn(string html, IEnumerable<string> extra)
        {
            // The title check needs the page itself, so with null html only the extra strings are
            // scanned.
            if (html != null)
            {
                var title = BrandInTitle(html);
                // A matching title comes back as the first element; the second element is null on
                // every path of this method.
                if (title != null) { return (title, null); }
            }
            // Blank extra entries are dropped and the page goes last, and everything is lowercased
            // to match the lowercase words.
            var text = string.Join("\n", extra.Where(e => !string.IsNullOrWhiteSpace(e)).Append(html ?? "")).ToLowerInvariant();
            foreach (var (word, brand) in BrandWords)
            {
                // The word must not follow a letter or digit and must not be followed by a letter,
                // though a digit may follow it: "archer5" matches archer, but "asuswrt" does not
                // match asus, which is why it has its own entry. The first entry in BrandWords
                // order wins.
                if (Regex.IsMatch(text, "(?<![a-z0-9])" + Regex.Escape(word) + "(?![a-z])"))
                {
                    return (brand, null);
                }
            }
            return (null, null);
        }

        private static string Clean(string s)
        {
            if (s == null) { return null; }
            // Runs of whitespace, line breaks included, collapse to one space.
            s = Regex.Replace(s, @"\s+", " ").Trim();
            // Empty results and anything over 60 characters become null.
            return s.Length > 0 && s.Length <= 60 ? s : null;
        }

        public static int Quietest5(IReadOnlyList<WifiNeighbour> around, string mine)
        {
            // Load adds the signal percentages of 5 GHz neighbours on other SSIDs whose channel
            // lies in [ch, ch+16), e.g. 36 to 51 for 36; networks with the given SSID are never
            // counted.
            int Load(int ch) => around
                .Where(n => n.Ssid != mine && n.Band == WifiBand.Ghz5 && n.Channel >= ch && n.Channel < ch + 16)
                .Sum(n => n.SignalPercent);

            // 52 and 100 carry 40 extra points, so they win only when their load is at least 40
            // below that of 36 and 149.
            var options = new (int Channel, int Penalty)[] { (36, 0), (149, 0), (52, 40), (100, 40) };
            // OrderBy is stable, so a tie goes to the earlier option, and with no neighbours 36 is
            // returned. Example: loads of 70, 50, 0 and 30 give totals of 70, 50, 40 and 70, so 52
            // wins.
            return options.OrderBy(o => Load(o.Channel) + o.Penalty).First().Channel;
        }

        public static IReadOnlyList<WifiCheck> Steps(HomeNetworkReport r)
        {
            var steps = new List<WifiCheck>();
            var guide = GuideFor(r.Router);
            var brand = guide?.Brand ?? "your router";

            // Names the brand's app when the guide has one and the router's settings otherwise;
            // path is the menu route taken from the guide.
            string Hint(string path)
            {
                var app = guide?.App;
                if (app == null) { return "In the router's settings, usually " + path + "."; }
                return $"In the {app}, usually {path}.";
            }

            var busy = r.Busy;
            // QoS advice appears only when a busy-line result exists and is Poor.
            if (busy != null && busy.Poor)
            {
                // When the added download and upload delays are equal, the step blames downloads.
                var who = busy.AddedDown >= busy.AddedUp ? "downloads or streams" : "uploads (cloud backups, video calls, sending files)";
                // An IdlePing of 20 with Added of 85 reads "from 20 to 105 ms".
                var lag = $"When someone {who}, the delay rises from {busy.IdlePing:0} to {busy.IdlePing + busy.Added:0} ms for every device at home. ";
                // Suggested limits are 90% of the measured speeds and are given only when both
                // speeds are positive: 100 down and 20 up become 90 and 18.
                var speeds = busy.DownloadMbps > 0 && busy.UploadMbps > 0
                    ? $" If it asks for your speeds, enter about 90% of what Drarimex measured: {busy.DownloadMbps * 0.9:0} Mbps down and {busy.UploadMbps * 0.9:0} Mbps up."
                    : "";
                // Three cases: a guide with a QoS path gets that path; a provider box gets
                // scheduling advice without the speeds; anything else, an unknown router included,
                // gets a generic search for QoS or SQM.
                var qos = guide?.Qos;
                if (qos != null)
                {
                    steps.Add(new WifiCheck("qos", "Turn on QoS (grade " + busy.Grade + " when busy)",
                        lag + "QoS makes the router share the line fairly, so games and calls stay quick while others download. " + Hint(qos) + speeds,
                        WifiCheckState.Problem));
                }
                else if (guide?.IspBox ?? false)
                {
                    steps.Add(new WifiCheck("qos", "Lag when the line is busy (grade " + busy.Grade + ")",
                        lag + "Boxes from internet providers rarely have a setting that fixes this. Schedule big downloads, game updates and cloud backups outside game time, or ask the provider for a box with QoS. A router of your own with Smart Queue (SQM) or Adaptive QoS behind it fixes it for everyone.",
                        WifiCheckState.Problem));
                }
                else
                {
                    steps.Add(new WifiCheck("qos", "Lag when the line is busy (grade " + busy.Grade + ")",
                        lag + $"Look for QoS, Smart Queue or SQM in {(guide == null ? "the router's settings" : brand + "'s settings")} and turn it on; it makes the router share the line fairly.{speeds} If there's none, schedule big downloads and backups outside game time.",
                        WifiCheckState.Problem));
                }
            }

            var link = r.Link;
            if (link != null)
            {
                var around = r.Around;
                if (around != null)
                {
                    // Only other SSIDs heard at 30% or more on an overlapping frequency count as
                    // crowding.
                    var crowd = around.Count(n => n.Ssid != link.Ssid && n.SignalPercent >= 30 && Wifi.Overlaps(n.FrequencyMhz, link.FrequencyMhz));
                    // Four such networks trigger the channel advice; links on other bands, such as
                    // 6 GHz, get none.
                    if (crowd >= 4 && (link.Band == WifiBand.Ghz24 || link.Band == WifiBand.Ghz5))
                    {
                        // The band here is 2.4 or 5 GHz, so anything not 2.4 goes to Quietest5;
                        // channel 1 stands in when the 2.4 GHz search returns null.
                        var best = link.Band != WifiBand.Ghz24
                            ? Quietest5(around, link.Ssid)
                            : Wifi.Quietest24(around, link.Ssid) ?? 1;
                        var band = Wifi.BandName(link.Band);
                        // Three outcomes: a link already on the best channel gets advice only; a
                        // known guide with no channel path gets a restart, since that router picks
                        // channels itself; any other router gets the channel to set and where to
                        // set it.
                        if (best == link.Channel)
                        {
                            steps.Add(new WifiCheck("channel", $"Busy airwaves ({crowd} networks nearby)",
                                $"Channel {link.Channel} is already the quietest {band} channel here, so changing it won't help. Using 5 GHz, or a cable for the PC or TV, takes load off the air for everyone.",
                                WifiCheckState.Advice));
                        }
                        else if (guide != null && guide.Channel == null)
                        {
                            steps.Add(new WifiCheck("channel", $"Crowded channel ({crowd} networks nearby)",
                                $"Your {brand} shares channel {link.Channel} with {crowd} neighbors. It picks channels itself: restart it from the {guide.App ?? "app"} so it looks again; channel {best} is the quietest here right now.",
                                WifiCheckState.Problem));
                        }
                        else
                        {
                            steps.Add(new WifiCheck("channel", $"Set the {band} channel to {best}",
                                $"Your router shares channel {link.Channel} with {crowd} neighbors and every device at home waits its turn. Channel {best} is the quietest here. {Hint(guide?.Channel ?? "Wireless or Wi-Fi settings › Channel")} Devices reconnect by themselves within a minute.{(guide == null ? " If there's no channel setting, the router picks channels itself: restart it (unplug it for 30 seconds) so it looks again." : "")}",
                                WifiCheckState.Problem));
                        }
                    }
                    // Runs whenever neighbours are known, whether or not the air is crowded; the
                    // user's own SSID heard on 5 or 6 GHz in the neighbour list counts as 5 GHz
                    // being on.
                    if (link.Band == WifiBand.Ghz24
                        && !around.Any(n => n.Ssid == link.Ssid && (n.Band == WifiBand.Ghz5 || n.Band == WifiBand.Ghz6)))
                    {
                        steps.Add(new WifiCheck("five", "Turn on 5 GHz",
                            $"Drarimex hears {link.Ssid} only on 2.4 GHz, the slow and crowded band. If {brand} can do 5 GHz, turn it on in the Wi-Fi settings with the same name and password (often called dual band or Smart Connect): nearby devices then move to it by themselves.",
                            WifiCheckState.Advice));
                    }
                }
            }

            // Twenty or more devices draw this advice only together with a poor busy grade.
            if (r.Devices >= 20 && r.Busy != null && r.Busy.Poor)
            {
                steps.Add(new WifiCheck("devices", $"{r.Devices} devices share the network",
                    "Each phone, TV, console and smart plug takes turns on the same Wi-Fi. Plug the ones that don't move (TV, console, PC) into the router with a cable where you can: that frees the air for the rest.",
                    WifiCheckState.Advice));
            }

            // The all-clear is added only when none of the checks above added a step; the firmware
            // step comes after it, so that step never blocks the all-clear.
            if (steps.Count == 0)
            {
                var current = r.Busy;
                // The channel is vouched for only when the neighbours around the link were heard.
                var heard = r.Link != null && r.Around != null;
                var text = current == null
                    ? (heard ? "The channel isn't crowded. " : "") + "Everyone at home gets a steady connection from this router."
                    : $"Grade {current.Grade} when the line is busy{(heard ? ", and the channel isn't crowded" : "")}. Everyone at home gets a steady connection from {(guide == null ? "this router" : brand)}.";
                steps.Add(new WifiCheck("fine", "Nothing to change on the router", text, WifiCheckState.Good));
            }

            // Exactly one firmware step is always added, so the returned list is never empty.
            if (guide != null && guide.IspBox)
            {
                steps.Add(new WifiCheck("firmware", "Router updates come from your provider",
                    "Your internet provider updates this box. If it's several years old, ask them for a newer one: they often replace it for free.",
                    WifiCheckState.Good));
            }
            else
            {
                var firmware = guide?.Firmware;
                steps.Add(new WifiCheck("firmware", "Keep the router's software up to date",
                    (firmware != null ? Hint(firmware) : "In the router's settings, look for Firmware or Software update.") + " Updates fix Wi-Fi bugs and security holes for every device at once.",
                    WifiCheckState.Good));
            }

            // States are ordered by their enum value, highest first; the sort is stable, so steps
            // with the same state keep the order they were added in.
            return steps.OrderByDescending(s => s.State).ToList();
        }

        /// <summary>
        /// GuideFor returns the first entry with a matching keyword, so Deco and Orbi sit above
        /// TP-Link and Netgear; short keywords such as "cga" or "tc7" match anywhere in the maker
        /// and model text.
        /// </summary>
        public static IReadOnlyList<RouterGuide> Guides { get; } =
        [
            new RouterGuide("TP-Link Deco", new[] { "deco" }, "Deco app", null, "More › QoS", "More › Update Deco", false),
            new RouterGuide("eero", new[] { "eero" }, "eero app", null, null, "Settings › Software updates", false),
            new RouterGuide("Google Nest Wifi", new[] { "google", "nest wifi", "onhub" }, "Google Home app", null, "Wi-Fi › Priority device", null, false),
            new RouterGuide("Netgear Orbi", new[] { "orbi" }, null, "Advanced › Advanced Setup › Wireless Settings", null, "Advanced › Administration › Firmware Update", false),
            new RouterGuide("TP-Link", new[] { "tp-link", "tplink", "archer" }, null, "Advanced › Wireless › Wireless Settings", "Advanced › QoS", "Advanced › System Tools › Firmware Upgrade", false),
            new RouterGuide("ASUS", new[] { "asus", "rt-ax", "rt-ac", "gt-ax", "rog rapture", "zenwifi" }, null, "Wireless › General", "Adaptive QoS › QoS (choose Adaptive QoS)", "Administration › Firmware Upgrade", false),
            new RouterGuide("Netgear", new[] { "netgear", "nighthawk" }, null, "Wireless (under Basic or Settings)", "Advanced › Setup › QoS Setup", "Advanced › Administration › Firmware Update", false),
            new RouterGuide("Linksys", new[] { "linksys", "velop" }, null, "Wi-Fi Settings › Advanced Settings", "Media Prioritization", "Connectivity › Router Firmware Update", false),
            new RouterGuide("D-Link", new[] { "d-link", "dlink" }, null, "Settings › Wireless", "Features › QoS Engine", "Management › Upgrade", false),
            new RouterGuide("FRITZ!Box", new[] { "fritz", "avm" }, null, "Wi-Fi › Radio Channel", "Internet › Filters › Prioritization", "System › Update", false),
            new RouterGuide("Ubiquiti UniFi", new[] { "ubiquiti", "unifi", "ubnt" }, "UniFi Network app", "Settings › WiFi", "Settings › Internet › Smart Queues", "UniFi Devices › Update", false),
            new RouterGuide("MikroTik", new[] { "mikrotik", "routeros" }, null, "Wireless › the Wi-Fi interface › Frequency", "Queues", "System › Packages › Check For Updates", false),
            new RouterGuide("Xiaomi", new[] { "xiaomi", "mi router", "redmi" }, null, "Settings › Wi-Fi settings", "QoS (Smart QoS)", "Settings › Status › Update", false),
            new RouterGuide("Tenda", new[] { "tenda" }, null, "Wi-Fi Settings › Channel & Bandwidth", "Bandwidth Control", "System Settings › Firmware Upgrade", false),
            new RouterGuide("Huawei", new[] { "huawei", "hg8", "eg8", "hg6" }, null, "Advanced › WLAN › 2.4G Advanced or 5G Advanced", null, null, true),
            new RouterGuide("ZTE", new[] { "zte", "zxhn", "f660", "f670", "h298", "h108" }, null, "Network › WLAN › WLAN Advanced (or Local Network › WLAN)", null, null, true),
            new RouterGuide("Technicolor", new[] { "technicolor", "thomson", "tc7", "cga" }, null, "Wireless › Radio", null, null, true),
            new RouterGuide("Arris", new[] { "arris", "surfboard", "tg16", "tg24", "tg32" }, null, "Gateway › Connection › Wi-Fi (or Wireless › Radio)", null, null, true),
            new RouterGuide("Sagemcom", new[] { "sagemcom", "fast" }, null, "Wi-Fi › Advanced settings", null, null, true),
            new RouterGuide("Xfinity", new[] { "xfinity", "comcast" }, "Xfinity app", "Gateway › Connection › Wi-Fi", null, null, true),
            new RouterGuide("Spectrum", new[] { "spectrum", "charter", "sax1v1", "sax2v1", "sac2v1", "rac2v1", "askey" }, "My Spectrum app", null, null, null, true),
            new RouterGuide("Nokia", new[] { "nokia", "g-240", "g-2425" }, null, "Network › Wireless (2.4GHz or 5GHz)", null, null, true),
            new RouterGuide("Sercomm", new[] { "sercomm" }, null, "Wi-Fi › Advanced", null, null, true),
        ];

        /// <summary>
        /// The words are lowercase because the scanned text is lowercased; BrandIn returns the
        /// first word found in this order, so "deco" beats "tp-link" when both appear.
        /// </summary>
        private static readonly (string Word, string Brand)[] BrandWords =
        {
            ("deco", "TP-Link Deco"),
            ("eero", "eero"),
            ("orbi", "Netgear Orbi"),
            ("velop", "Linksys"),
            ("nighthawk", "Netgear"),
            ("tp-link", "TP-Link"),
            ("tplink", "TP-Link"),
            ("archer", "TP-Link"),
            ("asus", "ASUS"),
            ("asuswrt", "ASUS"),
            ("netgear", "Netgear"),
            ("linksys", "Linksys"),
            ("d-link", "D-Link"),
            ("dlink", "D-Link"),
            ("fritz", "FRITZ!Box"),
            ("fritz!box", "FRITZ!Box"),
            ("ubiquiti", "Ubiquiti UniFi"),
            ("unifi", "Ubiquiti UniFi"),
            ("mikrotik", "MikroTik"),
            ("routeros", "MikroTik"),
            ("xiaomi", "Xiaomi"),
            ("tenda", "Tenda"),
            ("huawei", "Huawei"),
            ("zte", "ZTE"),
            ("zxhn", "ZTE"),
            ("technicolor", "Technicolor"),
            ("arris", "Arris"),
            ("surfboard", "Arris"),
            ("sagemcom", "Sagemcom"),
            ("xfinity", "Xfinity"),
            ("spectrum", "Spectrum"),
            ("charter", "Spectrum"),
            ("askey", "Spectrum"),
            ("nokia", "Nokia"),
            ("sercomm", "Sercomm"),
        };
    }

    /// <summary>
    /// An immutable record with value equality: two targets with the same id, name, host, port and
    /// kind compare equal.
    /// </summary>
    public sealed record PingTarget(string Id, string Name, string Host, int Port, PingKind Kind);
}
