/*
 * Takes the measurements that show whether a change helped: startup timing, an app's render time
 * and a timed benchmark, each cancellable.
 */
using Drarimex.Core.Hardware;

namespace Drarimex.Core.Proof;

/// <summary>Takes the measurements that show whether a change helped.</summary>
public interface IProofProbe
{
    Task<StartupTiming?> StartupAsync(CancellationToken ct);

    bool CanRenderIn(InstalledApp app);

    /// <summary>
    /// Call CanRenderIn first; the result is nullable, so a caller must handle getting no time at
    /// all.
    /// </summary>
    Task<double?> AppRenderSecondsAsync(InstalledApp app, CancellationToken ct);

    Task<double> RunAsync(Func<double> benchmark, CancellationToken ct);
}

/// <summary>Which way a Proof measurement moved.</summary>
public enum ProofTrend { Same, Better, Worse }
