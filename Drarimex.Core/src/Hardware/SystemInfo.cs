/*
 * Plain immutable records for the scanned operating system, processor, graphics card and memory
 * data; only GpuInfo and MemoryInfo compute anything: a driver age in days and a rounded gigabyte
 * total.
 */
using System;

namespace Drarimex.Core.Hardware;

public sealed record SystemInfo
{
    public string OsName { get; init; } = "";
    public string OsBuild { get; init; } = "";
    public bool IsLaptop { get; init; }
    public bool OnBattery { get; init; }
    public string Manufacturer { get; init; } = "";
    public string Model { get; init; } = "";
    /// <summary>Game Mode in the Windows settings.</summary>
    public bool? GameMode { get; init; }
    /// <summary>Hardware-accelerated GPU scheduling.</summary>
    public bool? GpuScheduling { get; init; }
}

public sealed record CpuInfo
{
    public string Name { get; init; } = "";
    public int Cores { get; init; }
    public int Threads { get; init; }
    public int MaxClockMhz { get; init; }
}

public sealed record GpuInfo
{
    public string Name { get; init; } = "";
    public GpuVendor Vendor { get; init; }
    public bool IsDiscrete { get; init; }
    public string DriverVersion { get; init; } = "";
    /// <summary>
    /// DriverAgeDays compares calendar dates only and clamps a date after today to 0: a driver
    /// dated nine days back gives 9, one dated three days ahead gives 0.
    /// </summary>
    public DateTime? DriverDate { get; init; }

    /// <summary>Age of the installed driver in days, or null when no driver date is known.</summary>
    public int? DriverAgeDays(DateTime today) =>
        DriverDate is { } d ? (int)Math.Max(0, (today.Date - d.Date).TotalDays) : null;
}

public sealed record MemoryInfo
{
    public long TotalBytes { get; init; }
    public string Type { get; init; } = "";
    public int ConfiguredMts { get; init; }
    public int ReportedMaxMts { get; init; }
    public int ModuleCount { get; init; }
    public int SlotCount { get; init; }
    /// <summary>
    /// Divides by 1024 three times, then rounds to a whole number with Math.Round's default to-even
    /// rule; 17,179,869,184 bytes gives 16.
    /// </summary>
    public double TotalGb => Math.Round(TotalBytes / 1024d / 1024d / 1024d);
}
