/*
 * The rules the Doctor runs, and the facts it runs them on. BuiltIn reads the rule file shipped
 * inside this assembly. Facts.Scopes turns a scanned profile into one set of facts for the
 * machine and one for each graphics card, display and drive, named "scope.camelCase": numbers as
 * boxed doubles, enums by their names, and a value nobody could read left out.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Drarimex.Core.Hardware;

namespace Drarimex.Core.Doctor;

/// <summary>A list of rules, in the order their findings are listed at equal impact.</summary>
public sealed record RuleSet
{
    public IReadOnlyList<Rule> Rules { get; init; } = [];

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>The rules that ship with Drarimex.</summary>
    public static RuleSet BuiltIn()
    {
        using var stream = typeof(RuleSet).Assembly.GetManifestResourceStream("Drarimex.Core.Doctor.rules.json")
                           ?? throw new InvalidDataException("The built-in rules are missing from this build.");
        return JsonSerializer.Deserialize<RuleSet>(stream, Json)
               ?? throw new InvalidDataException("The built-in rules are empty.");
    }
}

/// <summary>
/// One check: in every scope of its kind where all its conditions hold, it becomes a finding with
/// its title and explanation filled from that scope's facts.
/// </summary>
public sealed record Rule
{
    public required string Id { get; init; }

    /// <summary>"machine", "gpu", "display" or "drive".</summary>
    public required string Scope { get; init; }

    public IReadOnlyList<Condition> When { get; init; } = [];
    public Impact Impact { get; init; }

    /// <summary>Templates with {fact} placeholders.</summary>
    public required string Title { get; init; }
    public string Explanation { get; init; } = "";

    public required Fix Fix { get; init; }
}

/// <summary>One thing the rules can look at: its key becomes the finding's subject.</summary>
public sealed record FactScope(string Key, IReadOnlyDictionary<string, object> Values);

public static class Facts
{
    /// <summary>
    /// Each scope of the asked kind, with the machine's own facts in it too, so a rule about one
    /// part can also ask what the machine is used for. An unknown scope kind has none.
    /// </summary>
    public static IEnumerable<FactScope> Scopes(string scope, HardwareProfile profile, DateTime today)
    {
        var machine = Machine(profile);
        return scope switch
        {
            "machine" => [new FactScope("machine", machine)],
            "gpu" => profile.Gpus.Select(g => new FactScope(g.Name, With(machine, Gpu(g, today)))),
            "display" => profile.Displays.Select(d => new FactScope(d.DeviceName, With(machine, Display(d)))),
            "drive" => profile.Drives.Select(d => new FactScope(d.Letter, With(machine, Drive(d)))),
            _ => [],
        };
    }

    private static Dictionary<string, object> Machine(HardwareProfile p)
    {
        var f = new Dictionary<string, object>();
        Put(f, "machine.isLaptop", p.System.IsLaptop);
        Put(f, "machine.gameMode", p.System.GameMode);
        Put(f, "machine.gpuScheduling", p.System.GpuScheduling);
        Put(f, "machine.memoryGb", Known(p.Memory.TotalGb));
        Put(f, "machine.memoryType", p.Memory.Type);
        Put(f, "machine.memoryMts", Known(p.Memory.ConfiguredMts));
        Put(f, "machine.memoryRatedMts", Known(p.Memory.ReportedMaxMts));
        Put(f, "machine.memoryModules", Known(p.Memory.ModuleCount));
        Put(f, "machine.memorySlots", Known(p.Memory.SlotCount));
        Put(f, "machine.creativeApps", (double)p.Apps.Count(a => a.Category != AppCategory.Gaming));
        Put(f, "machine.threeDApps", (double)p.Apps.Count(a => a.Category == AppCategory.ThreeD));
        return f;
    }

    private static Dictionary<string, object> Gpu(GpuInfo g, DateTime today)
    {
        var f = new Dictionary<string, object>();
        Put(f, "gpu.name", g.Name);
        Put(f, "gpu.vendor", g.Vendor == GpuVendor.Unknown ? null : g.Vendor.ToString());
        Put(f, "gpu.isDiscrete", g.IsDiscrete);
        Put(f, "gpu.driverVersion", g.DriverVersion);
        Put(f, "gpu.driverAgeDays", g.DriverAgeDays(today) is { } days ? (double)days : null);
        return f;
    }

    private static Dictionary<string, object> Display(DisplayInfo d)
    {
        var f = new Dictionary<string, object>();
        Put(f, "display.deviceName", d.DeviceName);
        Put(f, "display.friendlyName", d.FriendlyName);
        Put(f, "display.adapterName", d.AdapterName);
        Put(f, "display.adapterIsDiscrete", d.AdapterIsDiscrete);
        Put(f, "display.isPrimary", d.IsPrimary);
        Put(f, "display.width", Known(d.Width));
        Put(f, "display.height", Known(d.Height));
        Put(f, "display.currentHz", Known(d.CurrentHz));
        Put(f, "display.maxHz", Known(d.MaxHz));
        return f;
    }

    private static Dictionary<string, object> Drive(Hardware.DriveInfo d)
    {
        var f = new Dictionary<string, object>();
        Put(f, "drive.letter", d.Letter);
        Put(f, "drive.label", d.Label);
        Put(f, "drive.isSystem", d.IsSystem);
        Put(f, "drive.media", d.Media == DriveMedia.Unknown ? null : d.Media.ToString());
        Put(f, "drive.health", d.Health);
        Put(f, "drive.sizeGb", d.SizeBytes > 0 ? d.SizeGb : null);
        Put(f, "drive.freeGb", d.SizeBytes > 0 ? d.FreeGb : null);
        Put(f, "drive.usedPercent", d.SizeBytes > 0 ? d.UsedPercent : null);
        return f;
    }

    /// <summary>Zero is what a scan writes when it could not read a figure.</summary>
    private static double? Known(double value) => value > 0 ? value : null;

    private static void Put(Dictionary<string, object> facts, string name, object? value)
    {
        if (value is not null and not "") facts[name] = value;
    }

    private static IReadOnlyDictionary<string, object> With(Dictionary<string, object> machine, Dictionary<string, object> own)
    {
        foreach (var (name, value) in machine) own[name] = value;
        return own;
    }
}
