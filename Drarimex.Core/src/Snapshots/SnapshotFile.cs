/*
 * ties one source project to its kept versions. Name comes from Source, and Size adds up the bytes
 * of every version, which is zero when there are none.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Drarimex.Core.Snapshots
{
    // one project and the copies of it that are kept
    public sealed record SnapshotFile(
        string Source,
        string Folder,
        IReadOnlyList<SnapshotVersion> Versions)
    {
        public string Name => Path.GetFileName(Source.Replace('\\', '/'));
        public long Size => Versions.Sum(v => v.Size);
    }
}
