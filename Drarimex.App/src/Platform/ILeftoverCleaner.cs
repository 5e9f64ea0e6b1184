/*
 * Declares the search for what creative apps left behind and the removal of the chosen items.
 */
using Drarimex.Core.Cleanup;

namespace Drarimex.App.Platform;

/// <summary>Creative leftovers: finding them changes nothing, removing acts only on what is chosen.</summary>
public interface ILeftoverCleaner
{
    Task<IReadOnlyList<Leftover>> FindAsync(CancellationToken ct = default);

    Task<LeftoverResult> RemoveAsync(IReadOnlyList<Leftover> chosen, CancellationToken ct = default);
}
