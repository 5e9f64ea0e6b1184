/*
 * Splits cleanup into a look that leaves files untouched and a clear that acts on categories
 * chosen by their Id.
 */
namespace Drarimex.Core.Cleanup;

public interface ICleaner
{
    /// <summary>How much is there to clear — with the files untouched.</summary>
    Task<IReadOnlyList<CleanupEstimate>> EstimateAsync(CancellationToken ct = default);

    /// <summary>Clears the named categories.</summary>
    Task<CleanupResult> CleanAsync(IReadOnlyCollection<string> categoryIds, CancellationToken ct = default);
}
