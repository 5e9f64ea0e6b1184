/*
 * Declares the driver-update service: a search for the drivers Windows Update offers this PC, and an
 * install of the chosen ones by id that reports what came of each.
 */
using Drarimex.Core.Drivers;

namespace Drarimex.App.Platform;

/// <summary>Driver updates offered for this PC, and their install.</summary>
public interface IDriverUpdates
{
    Task<IReadOnlyList<DriverUpdate>> SearchAsync(CancellationToken ct = default);
    Task<DriverInstallResult> InstallAsync(IReadOnlyList<string> ids);
}
