/*
 * Holds one set of equal-sized identical files; three 10 MB copies waste 20 MB.
 */
namespace Drarimex.Core.Storage;

// One of the copies is the one that stays; the rest of them are what would go.
public sealed record DuplicateSet(long Size, IReadOnlyList<DuplicateFile> Files)
{
    public long Wasted => Size * (Files.Count - 1);
    public string Name => Path.GetFileName(Files[0].Path);
}
