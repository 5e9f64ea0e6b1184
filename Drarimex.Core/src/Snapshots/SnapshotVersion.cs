using System;

namespace Drarimex.Core.Snapshots
{
    // one copy of a project, as it was at TakenAt
    public sealed record SnapshotVersion(string Path, DateTime TakenAt, long Size);
}
