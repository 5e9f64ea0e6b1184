/*
 * Records the cleaner passes around: a CleanupCategory says what may be cleared and where, a
 * CleanupEstimate pairs a category with the folders, byte total and file count found before
 * clearing, and a CleanupResult totals what a run removed and skipped and which categories it
 * covered.
 */
namespace Drarimex.Core.Cleanup;

/// <summary>
/// A kind of clutter a tune-up may clear, and where it lives. Every item is
/// optional; Drarimex never deletes anything the user did not tick.
/// </summary>
public sealed record CleanupCategory
{
    /// <summary>
    /// Id is a short key such as temp or browser, kept apart from the display Name.
    /// </summary>
    public required string Id { get; init; }
    public required string Name { get; init; }
    /// <summary>
    /// Name and Description are required, so every category always has text for the user to read
    /// before ticking it.
    /// </summary>
    public required string Description { get; init; }

    /// <summary>What removing it costs. Often nothing; sometimes a rebuild.</summary>
    public string Note { get; init; } = "";

    /// <summary>
    /// Whether the category is ticked before anything is chosen. Only the
    /// safest categories are; the rest wait for the user to ask.
    /// </summary>
    public bool SelectedByDefault { get; init; } = true;

    /// <summary>
    /// Only files older than this are removed, so a browser writing its cache
    /// right now, or an installer still unpacking, is never disturbed.
    /// </summary>
    public TimeSpan MinimumAge { get; init; } = TimeSpan.Zero;

    /// <summary>Folders scanned (recursively) and cleared.</summary>
    public required IReadOnlyList<string> Roots { get; init; }
}

/// <summary>What a category holds before it is cleared.</summary>
public sealed record CleanupEstimate(CleanupCategory Category, IReadOnlyList<string> Folders, long Bytes, int Files);

/// <summary>What was reclaimed. Nothing moves to the Recycle Bin.</summary>
public sealed record CleanupResult(long BytesFreed, int FilesRemoved, int FilesSkipped, IReadOnlyList<string> Categories);
