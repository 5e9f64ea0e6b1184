/*
 * Tests driver-update ordering, install results sent between processes as JSON, and parsing of the
 * graphics vendor's catalogue XML and driver reply. They also cover the choice of update step and
 * the check on where an installer may be downloaded from.
 */
using System.Text.Json;
using Drarimex.Core.Drivers;

namespace Drarimex.Core.Tests;

public class DriversTests
{
    private const string Url = "https://us.download.nvidia.com/Windows/572.83/572.83-desktop-win10-win11-64bit-international-dch-whql.exe";

    private static readonly NvidiaRelease GameReady = new("572.83", "GeForce Game Ready Driver", Url, "Tue Mar 18, 2025", "862.42 MB", false);

    /// <summary>
    /// The id fills both name fields, so only the driver class differs between updates.
    /// </summary>
    private static DriverUpdate Update(string id, string driverClass) => new(id, id, driverClass, "Maker", "Model", null, 0);

    [Fact]
    public void DriverUpdatesPutGraphicsFirstAndSystemLast()
    {
        // " display " still maps to Graphics, so the class is trimmed and case-insensitive; the
        // order runs Graphics, Bluetooth, network, then System.
        var ordered = DriverUpdate.Ordered([Update("smbus", "System"), Update("lan", "Net"), Update("bt", "Bluetooth"), Update("gpu", " display ")]);

        Assert.Equal(["gpu", "bt", "lan", "smbus"], ordered.Select(u => u.Id));
        Assert.Equal("Graphics", ordered[0].Kind);
        Assert.Equal("Other", DriverUpdate.KindOf("Gadget"));
    }

    [Fact]
    public void DriverInstallResultCrossesProcessesAndSummarises()
    {
        var sent = new DriverInstallResult { Installed = ["A", "B"], Failed = ["C"], RestartNeeded = true, RestorePointMade = true };
        var back = DriverInstallResult.FromJson(sent.ToJson());

        Assert.Equal(["A", "B"], back.Installed);
        // The summary joins the installed count, each failure by name, the restart note and the
        // restore-point note.
        Assert.Equal(
            "2 drivers installed. C could not be installed; Windows Update will offer it again. Restart the PC to finish. " +
            "Windows made a restore point first. If a device misbehaves, Device Manager › the device › Roll back driver puts the old one back.",
            back.Summary);
        // An Error replaces the whole summary, and JSON "null" gives "No result." instead of
        // throwing.
        Assert.Equal("Nothing changed.", new DriverInstallResult { Error = "Nothing changed.", Failed = ["C"] }.Summary);
        Assert.Equal("No result.", DriverInstallResult.FromJson("null").Summary);
    }

    [Fact]
    public void NvidiaCatalogueMatchesTheCardAndAsksForItsDriver()
    {
        const string xml = """
            <LookupValueSearch><LookupValues>
              <LookupValue ParentID="127"><Name>GeForce RTX 4070</Name><Value>1014</Value></LookupValue>
              <LookupValue ParentID="129"><Name>GeForce RTX 4070 Laptop GPU</Name><Value>1007</Value></LookupValue>
              <LookupValue ParentID="none"><Name>Broken</Name><Value>1</Value></LookupValue>
            </LookupValues></LookupValueSearch>
            """;
        // The entry whose ParentID is not a number is dropped, leaving 2.
        var catalog = NvidiaCatalog.ParseLookup(xml);

        Assert.Equal(2, catalog.Count);
        // The vendor prefix and the trademark sign are ignored, and "Mobile" matches the laptop
        // entry.
        Assert.Equal(1014, NvidiaCatalog.Match(catalog, "NVIDIA GeForce RTX™ 4070")?.ProductId);
        Assert.Equal(1007, NvidiaCatalog.Match(catalog, "NVIDIA GeForce RTX 4070 Mobile")?.ProductId);
        Assert.Null(NvidiaCatalog.Match(catalog, "NVIDIA GeForce RTX 4090"));

        var url = NvidiaCatalog.DriverUrl(catalog[0], NvidiaCatalog.OsId(22631), studio: true);
        // psid and pfid come from the entry's ParentID and Value, and OsId maps build 22631 to 135
        // and 19045 to 57.
        Assert.Contains("psid=127&pfid=1014&osID=135", url);
        Assert.Contains("isWHQL=0&dch=1&upCRD=1", url);
        Assert.Equal(57, NvidiaCatalog.OsId(19045));
    }

    [Fact]
    public void NvidiaDriverReplyBecomesARelease()
    {
        // With $$$ the single braces stay literal JSON while {{{Url}}} interpolates; the
        // %20-encoded Name must be decoded to equal GameReady.
        var json = $$$"""
            {"Success":"1","IDS":[{"downloadInfo":{"Version":"572.83","Name":"GeForce%20Game%20Ready%20Driver",
              "DownloadURL":"{{{Url}}}","ReleaseDateTime":"Tue Mar 18, 2025","DownloadURLFileSize":"862.42 MB"}}]}
            """;

        Assert.Equal(GameReady, NvidiaCatalog.ParseDriver(json, studio: false));
        // Success "0" with no entries gives null.
        Assert.Null(NvidiaCatalog.ParseDriver("""{"Success":"0","IDS":[]}""", studio: false));
    }

    [Fact]
    public void NvidiaStepUpdatesSwitchesOrStays()
    {
        Assert.Equal(NvidiaStep.Update, NvidiaCatalog.StepFor("572.83", false, "566.36", false));
        Assert.Equal(NvidiaStep.Update, NvidiaCatalog.StepFor("572.83", false, null, null));
        Assert.Equal(NvidiaStep.ChangeKind, NvidiaCatalog.StepFor("572.83", false, "566.36", true));
        Assert.Equal(NvidiaStep.ChangeKind, NvidiaCatalog.StepFor("572.70", true, "572.83", false));
        Assert.Equal(NvidiaStep.Current, NvidiaCatalog.StepFor("572.70", false, "572.83", false));
        Assert.Equal(NvidiaStep.Current, NvidiaCatalog.StepFor("572.70", true, "572.83", null));
        Assert.Equal(NvidiaStep.Current, NvidiaCatalog.StepFor("572.83", true, "572.83", false));

        Assert.True(new NvidiaCheck("566.36", GameReady, null).UpdateAvailable);
        Assert.False(new NvidiaCheck("572.83", GameReady, null).UpdateAvailable);
        // No release, with only an error text, never counts as an update.
        Assert.False(new NvidiaCheck("566.36", null, "No answer").UpdateAvailable);
    }

    [Fact]
    public void OnlyNvidiaHostsOverHttpsServeTheInstaller()
    {
        Assert.True(NvidiaCatalog.IsTrustedDownload(Url));
        // Plain http, a look-alike host ending and an .exe named only in the query are all
        // refused.
        Assert.False(NvidiaCatalog.IsTrustedDownload(Url.Replace("https:", "http:")));
        Assert.False(NvidiaCatalog.IsTrustedDownload("https://us.download.nvidia.com.example.net/572.83.exe"));
        Assert.False(NvidiaCatalog.IsTrustedDownload("https://us.download.nvidia.com/get?file=572.83.exe"));
    }

    [Fact]
    public void NvidiaInstallResultCrossesProcesses()
    {
        var sent = new NvidiaInstallResult(true, "NVIDIA driver 572.83 is installed.", "572.83");

        // Record equality after a System.Text.Json round trip shows that every field survives
        // deserialization through the constructor.
        Assert.Equal(sent, JsonSerializer.Deserialize<NvidiaInstallResult>(JsonSerializer.Serialize(sent)));
    }
}
