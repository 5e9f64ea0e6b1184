/*
 * Declares the graphics-driver service: an async check for a given GPU and installed version, and
 * an install that reports progress.
 */
using Drarimex.Core.Drivers;

namespace Drarimex.App.Platform;

public interface INvidiaDrivers
{
    Task<NvidiaCheck> CheckAsync(string gpuName, string installed, bool studio, CancellationToken ct = default);
    Task<NvidiaInstallResult> InstallAsync(NvidiaRelease release, IProgress<double> progress,
        IProgress<string>? stage = null, CancellationToken ct = default);
}
