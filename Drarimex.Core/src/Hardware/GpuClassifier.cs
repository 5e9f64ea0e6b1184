/*
 * Upper-cases an adapter name and looks for vendor and product-line substrings. Vendor tests
 * NVIDIA markers before AMD and then Intel, so the first family found wins, and IsDiscrete reuses
 * it after rejecting basic, remote and virtual adapters.
 */
using System.Text.RegularExpressions;

namespace Drarimex.Core.Hardware;

/// <summary>
/// Classifies a GPU by its adapter name: which vendor made it, and whether
/// it is a discrete card.
/// </summary>
public static class GpuClassifier
{
    public static GpuVendor Vendor(string name)
    {
        var n = name.ToUpperInvariant();
        if (n.Contains("NVIDIA") || n.Contains("GEFORCE") || n.Contains("QUADRO")) return GpuVendor.Nvidia;
        if (n.Contains("AMD") || n.Contains("RADEON")) return GpuVendor.Amd;
        if (n.Contains("INTEL")) return GpuVendor.Intel;
        return GpuVendor.Unknown;
    }

    public static bool IsDiscrete(string name)
    {
        var n = name.ToUpperInvariant();
        // Basic display, remote and virtual adapters never count as discrete.
        if (n.Contains("MICROSOFT BASIC") || n.Contains("REMOTE") || n.Contains("VIRTUAL")) return false;
        // NVIDIA always counts as discrete. AMD needs an RX, Radeon Pro or Vega 56/64 marker, so
        // AMD Radeon Graphics is integrated, and Intel needs an Arc A or B model like INTEL(R)
        // ARC(TM) A770.
        return Vendor(name) switch
        {
            GpuVendor.Nvidia => true,
            GpuVendor.Amd => n.Contains(" RX ") || n.Contains("RX ") || n.Contains("RADEON PRO")
                          || n.Contains("VEGA 56") || n.Contains("VEGA 64"),
            GpuVendor.Intel => Regex.IsMatch(n, @"ARC\(TM\) [AB]\d|ARC [AB]\d"),
            _ => false,
        };
    }
}
