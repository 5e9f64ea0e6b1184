/*
 * Declares the labels a hardware scan deals in, such as use, system drive kind and graphics maker,
 * and the scanner that returns a HardwareProfile. In DriveMedia and GpuVendor, zero means Unknown.
 */
namespace Drarimex.Core.Hardware;

/// <summary>What the machine is used for. Ordered by how much knowing it matters.</summary>
public enum AppCategory { ThreeD = 0, Design = 1, Video = 2, Gaming = 3 }

/// <summary>What kind of drive the system actually sits on.</summary>
public enum DriveMedia { Unknown = 0, Hdd = 1, Ssd = 2, Nvme = 3 }

/// <summary>Who made the graphics card.</summary>
public enum GpuVendor { Unknown = 0, Nvidia = 1, Amd = 2, Intel = 3 }

/// <summary>Reads what this computer is made of.</summary>
public interface IHardwareScanner
{
    Task<HardwareProfile> ScanAsync(CancellationToken cancellationToken = default);
}
