/*
 * Resolves an installed NVIDIA card to a product in the vendor's lookup catalogue, builds the URL
 * that asks for that product's current driver, and turns the reply into a release. The usual path
 * is ParseLookup on the catalogue XML, Match against the Windows device name, DriverUrl with OsId,
 * ParseDriver on the JSON reply, then StepFor against the installed version and IsTrustedDownload
 * on the installer URL. Every member is static, so the calls share nothing but the values passed
 * between them.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Drarimex.Core.Drivers;

/// <summary>
///     NVIDIA's own driver lookup API: the product catalogue and the current driver for a product.
/// </summary>
public static class NvidiaCatalog
{
    public const string LookupUrl = "https://www.nvidia.com/Download/API/lookupValueSearch.aspx?TypeID=3";

    /// <summary>
    ///     NVIDIA's <c>osID</c>: 57 for Windows builds below 22000, 135 from there on.
    /// </summary>
    public static int OsId(int windowsBuild) => windowsBuild < 22000 ? 57 : 135;

    /// <summary>
    ///     The driver NVIDIA itself would install, as a URL.
    /// </summary>
    public static string DriverUrl(NvidiaProduct p, int osId, bool studio) =>
        "https://gfwsl.geforce.com/services_toolkit/services/com/nvidia/services/AjaxDriverService.php" +
        $"?func=DriverManualLookup&psid={p.SeriesId}&pfid={p.ProductId}&osID={osId}&languageCode=1033" +
        $"&isWHQL={(studio ? 0 : 1)}&dch=1&upCRD={(studio ? 1 : 0)}&qnf=0&sort1=0&numberOfResults=1";

    /* ---------- catalogue ---------- */

    public static IReadOnlyList<NvidiaProduct> ParseLookup(string xml)
    {
        // Elements are matched by local name only, so a namespace on the reply makes no
        // difference; malformed XML throws from XDocument.Parse instead of giving an empty list.
        var doc = XDocument.Parse(xml);
        var list = new List<NvidiaProduct>();
        foreach (var el in doc.Descendants().Where(e => e.Name.LocalName == "LookupValue"))
        {
            var name = el.Elements().FirstOrDefault(e => e.Name.LocalName == "Name")?.Value.Trim();
            var valueText = el.Elements().FirstOrDefault(e => e.Name.LocalName == "Value")?.Value.Trim();
            var parentText = el.Attribute("ParentID")?.Value;
            // An entry is skipped, not reported, when its Name is missing or blank or when its
            // Value or ParentID attribute is not an integer; ParentID is passed as psid and Value
            // as id.
            if (string.IsNullOrEmpty(name) ||
                !int.TryParse(valueText, out var id) ||
                !int.TryParse(parentText, out var psid))
                continue;
            list.Add(new NvidiaProduct(name, psid, id));
        }
        return list;
    }

    /// <summary>
    ///     "NVIDIA GeForce RTX™ 5080 Laptop GPU" into "geforce rtx 5080 laptop gpu". Trademarks, brackets
    ///     and the vendor name are stripped so that differently phrased names compare equal.
    /// </summary>
    public static string Normalize(string name)
    {
        var s = Regex.Replace(name, @"[™®()]|\bNVIDIA\b", " ", RegexOptions.IgnoreCase);
        return Regex.Replace(s, @"\s+", " ").Trim().ToLowerInvariant();
    }

    /// <summary>
    ///     The catalogue's product for a Windows device name. An exact match wins; otherwise names are
    ///     compared without their mobile wording, preferring a mobile product for a mobile name and a
    ///     desktop one otherwise, and falling back to the first such match.
    /// </summary>
    public static NvidiaProduct? Match(IReadOnlyList<NvidiaProduct> catalog, string windowsName)
    {
        var want = Normalize(windowsName);
        var wantsMobile = want.Contains("laptop") || want.Contains("mobile") || want.Contains("max-q");

        var exact = catalog.Where(p => Normalize(p.Name) == want).ToList();
        if (exact.Count > 0) return exact[0];

        // The device side loses laptop, mobile and Max-Q wording while catalogue names lose laptop
        // gpu, laptop and notebook, so "geforce rtx 4060 mobile" reduces to "geforce rtx 4060" and
        // meets both the desktop and the laptop catalogue entry for that card.
        var bare = Regex.Replace(want, @"\b(laptop gpu|laptop|mobile|with max-q design|max-q)\b", "").Trim();
        bare = Regex.Replace(bare, @"\s+", " ");
        var stripped = catalog.Where(p =>
                Regex.Replace(Regex.Replace(Normalize(p.Name), @"\b(laptop gpu|laptop|notebook)\b", ""),
                    @"\s+", " ").Trim() == bare)
            .ToList();
        if (stripped.Count == 0) return null;

        var mobile = stripped.Where(p => Normalize(p.Name).Contains("laptop") || Normalize(p.Name).Contains("notebook")).ToList();
        return wantsMobile ? mobile.FirstOrDefault() ?? stripped[0] : stripped.Except(mobile).FirstOrDefault() ?? stripped[0];
    }

    /* ---------- driver ---------- */

    public static NvidiaRelease? ParseDriver(string json, bool studio)
    {
        // Malformed JSON throws here; a well-formed reply without a non-empty IDS array or a
        // downloadInfo object gives null instead.
        using var doc = JsonDocument.Parse(json);
        if (!TryGet(doc.RootElement, "IDS", out var ids) ||
            ids.ValueKind != JsonValueKind.Array || ids.GetArrayLength() == 0)
            return null;
        if (!TryGet(ids[0], "downloadInfo", out var info))
            return null;

        // String values come back unquoted, other kinds such as numbers as their raw JSON text,
        // and a missing key as null.
        string? Field(string key) => TryGet(info, key, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : TryGet(info, key, out var w) ? w.ToString()
            : null;

        var version = Field("Version");
        var url = Field("DownloadURL");
        if (string.IsNullOrWhiteSpace(version) || string.IsNullOrWhiteSpace(url)) return null;

        // The name arrives URL-encoded; UnescapeDataString leaves '+' alone, which is why pluses
        // become spaces afterwards, and a missing name falls back to the branch's generic title.
        return new NvidiaRelease(
            version.Trim(),
            Uri.UnescapeDataString(Field("Name") ?? (studio ? "NVIDIA Studio Driver" : "GeForce Game Ready Driver")).Replace('+', ' ').Trim(),
            url.Trim(),
            Field("ReleaseDateTime"),
            Field("DownloadURLFileSize"),
            studio);
    }

    /// <summary>
    /// Keys are compared without regard to case and the first match wins; anything other than an
    /// object gives false.
    /// </summary>
    private static bool TryGet(JsonElement e, string name, out JsonElement value)
    {
        value = default;
        if (e.ValueKind != JsonValueKind.Object) return false;
        foreach (var p in e.EnumerateObject())
            if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = p.Value;
                return true;
            }
        return false;
    }

    public static bool IsNewer(string latest, string? installed)
    {
        // Versions compare as decimal numbers, so IsNewer("552.12", "551.86") is true; an unknown
        // installed version always counts as older, and a version that does not parse makes the
        // answer false.
        static decimal? Parse(string v) => decimal.TryParse(v.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : null;
        if (installed is null) return true;
        return Parse(latest) is { } a && Parse(installed) is { } b && a > b;
    }

    /// <summary>
    ///     What to do about <paramref name="installed"/> given what NVIDIA says is current. A newer release
    ///     is an update, or a switch when it is of the other branch; an installed driver that is newer than
    ///     the release is a switch only when its branch differs.
    /// </summary>
    public static NvidiaStep StepFor(string latest, bool studio, string? installed, bool? installedStudio)
    {
        // Example: latest 552.12 Game Ready against an installed 551.86 Studio driver gives
        // ChangeKind, against an installed Game Ready driver gives Update, and with no installed
        // version the branch flag alone decides. An unknown installed branch is never the other one.
        var otherKind = installedStudio.HasValue && installedStudio != studio;
        if (installed is null || IsNewer(latest, installed))
            return otherKind ? NvidiaStep.ChangeKind : NvidiaStep.Update;
        // Equal versions, or versions that cannot be parsed, end here as Current whatever the
        // branches.
        if (!IsNewer(installed, latest)) return NvidiaStep.Current;
        return otherKind ? NvidiaStep.ChangeKind : NvidiaStep.Current;
    }

    /// <summary>
    ///     NVIDIA's own download hosts over HTTPS, and an .exe.
    /// </summary>
    public static bool IsTrustedDownload(string url)
    {
        // Hosts must equal one of the three exactly, so subdomains fail, and AbsolutePath excludes
        // the query, so a URL ending in "?file.exe" is refused.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps)
            return false;
        return (u.Host.Equals("us.download.nvidia.com", StringComparison.OrdinalIgnoreCase) ||
                u.Host.Equals("international.download.nvidia.com", StringComparison.OrdinalIgnoreCase) ||
                u.Host.Equals("download.nvidia.com", StringComparison.OrdinalIgnoreCase)) &&
               u.AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
    }
}
