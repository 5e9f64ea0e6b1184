/*
 * Holds a graphics-driver check result; an update counts only when a latest release exists and the
 * catalog judges it newer.
 */
namespace Drarimex.Core.Drivers;

public sealed record NvidiaCheck(string? Installed, NvidiaRelease? Latest, string? Problem)
{
    public bool UpdateAvailable => Latest is not null &&
        NvidiaCatalog.IsNewer(Latest.Version, Installed);
}

public sealed record NvidiaInstallResult(bool Ok, string Message, string? NowInstalled = null);
