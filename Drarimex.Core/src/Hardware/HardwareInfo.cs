/*
 * Describes a scanned machine as immutable records: drives, screens and installed programs, each
 * filled through init-only properties. `SampleProfiles` builds whole `HardwareProfile` values from
 * them for preview and tests. It dates every timestamp relative to the `today` argument, so ages
 * such as how old a driver is come out the same on any run. The derived figures on `DriveInfo` are
 * computed from the stored byte counts on each read and are never stored.
 */
namespace Drarimex.Core.Hardware;

/// <summary>One physical drive.</summary>
public sealed record DriveInfo
{
    public string Letter { get; init; } = "";

    public string Label { get; init; } = "";

    public long SizeBytes { get; init; }

    /// <summary>
    /// `UsedPercent` reads this together with `SizeBytes`: 1000 GiB with 90 GiB free gives 100 ×
    /// 910 / 1000 = 91. A size of zero gives 0 rather than a division by zero.
    /// </summary>
    public long FreeBytes { get; init; }

    public bool IsSystem { get; init; }

    public DriveMedia Media { get; init; }

    public string Health { get; init; } = "";

    /// <summary>How full the drive is, 0–100.</summary>
    public double UsedPercent => SizeBytes > 0
        ? Math.Round(100.0 * (SizeBytes - FreeBytes) / SizeBytes)
        : 0;

    /// <summary>
    /// Dividing by 1024 three times gives binary gigabytes, rounded to one decimal, so `90L
    /// &lt;&lt; 30` free bytes reads as 90.0.
    /// </summary>
    public double FreeGb => Math.Round(FreeBytes / 1024.0 / 1024 / 1024, 1);
    /// <summary>
    /// Same binary units as `FreeGb`, but rounded to a whole number, so `1000L &lt;&lt; 30` reads
    /// as 1000.
    /// </summary>
    public double SizeGb => Math.Round(SizeBytes / 1024.0 / 1024 / 1024);
}

/// <summary>One attached screen and every figure about it we were able to read.</summary>
public sealed record DisplayInfo
{
    public string DeviceName { get; init; } = "";

    public string FriendlyName { get; init; } = "";

    /// <summary>The graphics card driving it.</summary>
    public string AdapterName { get; init; } = "";

    /// <summary>True when that card is a separate card, not the one built into the chip.</summary>
    public bool AdapterIsDiscrete { get; init; }

    public bool IsPrimary { get; init; }

    public int Width { get; init; }

    public int Height { get; init; }

    /// <summary>The rate it is running at right now.</summary>
    public int CurrentHz { get; init; }

    /// <summary>The fastest rate the screen itself accepts.</summary>
    public int MaxHz { get; init; }
}

/// <summary>One program the machine knows how to run.</summary>
/// <param name="TimeInFront">How long it has had a window open in front.</param>
public sealed record InstalledApp(string Name, AppCategory Category)
{
    /// <summary>
    /// Has no default value, and none of the sample apps set it.
    /// </summary>
    public string ExePath { get; init; }

    /// <summary>It was running when the scan looked.</summary>
    public bool IsRunning { get; init; }

    /// <summary>
    /// Nullable. The Steam sample entry leaves it null, with a zero `TimeInFront` and
    /// `TimesOpened`.
    /// </summary>
    public DateTime? LastUsed { get; init; }

    public TimeSpan TimeInFront { get; init; }

    public int TimesOpened { get; init; }
}

/// <summary>Data for the dialog's preview mode and for tests.</summary>
public static class SampleProfiles
{
    /// <summary>
    /// A desktop with a discrete card plus the processor's built-in graphics. Its discrete driver
    /// is dated 214 days before `today`, and it has 32 GiB of memory (`32L &lt;&lt; 30`) at 4800.
    /// Its system drive has 90 of 1000 GiB free, and its screen runs at 60 Hz though it accepts 165
    /// Hz.
    /// </summary>
    public static HardwareProfile CreatorDesktop(DateTime today) => new()
    {
        System = new SystemInfo { OsName = "Windows 11 Pro", OsBuild = "26100", IsLaptop = false },
        Cpu = new CpuInfo { Name = "AMD Ryzen 7 7800X3D 8-Core Processor", Cores = 8, Threads = 16, MaxClockMhz = 4200 },
        Gpus =
        [
            new GpuInfo { Name = "NVIDIA GeForce RTX 4070", Vendor = GpuVendor.Nvidia, IsDiscrete = true, DriverVersion = "32.0.15.6094", DriverDate = today.AddDays(-214) },
            new GpuInfo { Name = "AMD Radeon(TM) Graphics", Vendor = GpuVendor.Amd, IsDiscrete = false, DriverVersion = "31.0.24027.1012", DriverDate = today.AddDays(-90) },
        ],
        Memory = new MemoryInfo { TotalBytes = 32L << 30, Type = "DDR5", ConfiguredMts = 4800, ReportedMaxMts = 4800, ModuleCount = 2, SlotCount = 4 },
        Drives =
        [
            new DriveInfo { Letter = "C:", Label = "Windows", SizeBytes = 1000L << 30, FreeBytes = 90L << 30, IsSystem = true, Media = DriveMedia.Nvme },
            new DriveInfo { Letter = "D:", Label = "Projects", SizeBytes = 2000L << 30, FreeBytes = 1100L << 30, Media = DriveMedia.Ssd },
        ],
        Displays =
        [
            new DisplayInfo
            {
                DeviceName = @"\\.\DISPLAY1",
                FriendlyName = "your 27\" display",
                AdapterName = "NVIDIA GeForce RTX 4070",
                AdapterIsDiscrete = true,
                IsPrimary = true,
                Width = 2560, Height = 1440,
                CurrentHz = 60,
                MaxHz = 165,
            },
        ],
        Apps =
        [
            new InstalledApp("Blender", AppCategory.ThreeD) { LastUsed = today.AddDays(-2), TimeInFront = TimeSpan.FromHours(120), TimesOpened = 210 },
            new InstalledApp("Rhino", AppCategory.ThreeD) { IsRunning = true, LastUsed = today, TimeInFront = TimeSpan.FromHours(520), TimesOpened = 640 },
            new InstalledApp("ZBrush", AppCategory.ThreeD) { LastUsed = today.AddDays(-1), TimeInFront = TimeSpan.FromHours(340), TimesOpened = 380 },
            new InstalledApp("Steam", AppCategory.Gaming),
        ],
        ScannedAt = today,
    };

    /// <summary>
    /// Copies `CreatorDesktop` with `with`, so `System`, `Cpu`, `Apps` and `ScannedAt` carry over
    /// unchanged. It replaces the graphics cards, memory, drives and screens. It keeps only the
    /// discrete card, with a driver dated 20 days back, and memory configured at 6000 against a
    /// reported maximum of 4800. The one drive is half free, and the screen runs at its full 165
    /// Hz.
    /// </summary>
    public static HardwareProfile HealthyDesktop(DateTime today) => CreatorDesktop(today) with
    {
        Gpus = [new GpuInfo { Name = "NVIDIA GeForce RTX 4070", Vendor = GpuVendor.Nvidia, IsDiscrete = true, DriverVersion = "32.0.15.6614", DriverDate = today.AddDays(-20) }],
        Memory = new MemoryInfo { TotalBytes = 32L << 30, Type = "DDR5", ConfiguredMts = 6000, ReportedMaxMts = 4800, ModuleCount = 2, SlotCount = 4 },
        Drives = [new DriveInfo { Letter = "C:", SizeBytes = 1000L << 30, FreeBytes = 500L << 30, IsSystem = true, Media = DriveMedia.Nvme }],
        Displays =
        [
            new DisplayInfo
            {
                // `FriendlyName` is not set here, so it keeps its default empty string, as does
                // the drive's `Label` above.
                DeviceName = @"\\.\DISPLAY1",
                AdapterName = "NVIDIA GeForce RTX 4070",
                AdapterIsDiscrete = true,
                IsPrimary = true,
                Width = 2560, Height = 1440,
                CurrentHz = 165, MaxHz = 165,
            },
        ],
    };
}
