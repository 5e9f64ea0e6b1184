/*
 * One copy in a set of duplicates: where it is, and when it was last written (UTC), so a removal
 * can tell that the file has not changed since it was found.
 */
namespace Drarimex.Core.Storage;

public sealed record DuplicateFile(string Path, DateTime Modified);
