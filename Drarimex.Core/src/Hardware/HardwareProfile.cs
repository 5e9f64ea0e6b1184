/*
 * Bundles the results of one scan into an immutable record, and computes the main graphics card,
 * the system drive and the main creative program on every read instead of storing them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Drarimex.Core.Hardware;

public sealed record HardwareProfile
{
    public required SystemInfo System { get; init; }
    public required CpuInfo Cpu { get; init; }
    /// <summary>
    /// If this list is empty, PrimaryGpu is null, because both of its lookups end in
    /// FirstOrDefault.
    /// </summary>
    public required IReadOnlyList<GpuInfo> Gpus { get; init; }
    public required MemoryInfo Memory { get; init; }
    public required IReadOnlyList<DriveInfo> Drives { get; init; }
    public required IReadOnlyList<DisplayInfo> Displays { get; init; }
    public IReadOnlyList<InstalledApp> Apps { get; init; } = Array.Empty<InstalledApp>();
    /// <summary>
    /// Set at construction unless given; its local time is what the creative program selection
    /// receives.
    /// </summary>
    public DateTimeOffset ScannedAt { get; init; } = DateTimeOffset.Now;

    /// <summary>The discrete GPU if there is one (such as an NVIDIA card), otherwise the first.</summary>
    public GpuInfo PrimaryGpu => Gpus.FirstOrDefault(g => g.IsDiscrete) ?? Gpus.FirstOrDefault();

    /// <summary>The system drive (usually C:).</summary>
    public DriveInfo SystemDrive => Drives.FirstOrDefault(d => d.IsSystem);

    /// <summary>The main creative program, if one is installed.</summary>
    public InstalledApp MainCreativeApp => AppCatalog.MainCreativeApp(Apps, ScannedAt.LocalDateTime);
}
