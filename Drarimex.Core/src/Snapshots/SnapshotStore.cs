/*
 * Keeps timestamped copies of user files, one folder per source path, with each version's capture
 * time stored in its file name so that listing needs only directory scans. TakeAsync compares the
 * source's last-write ticks with the value kept in last-write.txt. It copies through a .partial
 * file, renames that into place, and may then delete the previous version if it falls inside the
 * burst window. Adopt moves in a ready-made copy without those checks. List and Prune both depend
 * on Versions parsing names back into times, newest first, and RestoreCopy writes a chosen version
 * beside the source.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Drarimex.Core.Snapshots;

/// <summary>Copy-on-change snapshots of user files. Layout: Root/name-Key/yyyy-MM-dd HH-mm-ss.ext where Key is
/// the first 8 hex chars of the SHA-256 of the source path, and the stamp lives in-name, so listing is a
/// directory scan per profile and nothing else runs until the user asks.</summary>
public sealed class SnapshotStore
{
    /// <summary>
    /// Hyphens keep the time part legal in Windows file names; Versions parses names back with this
    /// same format, so changing it hides every existing version from List and Prune.
    /// </summary>
    private const string TimeFormat = "yyyy-MM-dd HH-mm-ss";

    /// <summary>Within-10-minutes saves overwrite the newest version instead of piling up
    /// — a computed rule, no timer state. Only applies when this save would
    /// have been a fresh version (changed bytes); an unchanged file still takes no-op.</summary>
    public static readonly TimeSpan Burst = TimeSpan.FromMinutes(10);

    public SnapshotStore(string root) => Root = root;

    public static string DefaultRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Drarimex", "Snapshots");

    public string Root { get; }

    /// <summary>Copies source into its profile folder if it has changed since last time.
    /// Cheap-first: read the last-write stamp we recorded, compare, and only on difference
    /// copy the bytes. <paramref name="keep"/>: an explicit "Snapshot now" stays as
    /// its own version even inside the burst window.</summary>
    public async Task<SnapshotOutcome> TakeAsync(string source, DateTime now, CancellationToken ct = default, bool keep = false)
    {
        // A missing source returns before anything is written, so it creates no profile folder.
        var info = new FileInfo(source);
        if (!info.Exists) return SnapshotOutcome.Missing;

        var folder = FolderFor(source);
        Directory.CreateDirectory(folder);
        // source.txt is rewritten on every call, even ones that end Unchanged; List reads the full
        // path back from it, because the folder name keeps only the file name and a hash.
        await File.WriteAllTextAsync(Path.Combine(folder, "source.txt"), source, ct);

        var stamp = Path.Combine(folder, "last-write.txt");
        // Ticks written as an invariant string allow an exact text comparison, so any change to
        // the modification time counts as a change, even when the bytes are the same.
        var written = info.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture);
        if (File.Exists(stamp) && await File.ReadAllTextAsync(stamp, ct) == written)
            return SnapshotOutcome.Unchanged;

        // The name comes from the caller's now, not the file's write time; two takes in the same
        // second map to the same target, and the later Move overwrites the earlier one.
        var target = Path.Combine(folder, now.ToString(TimeFormat, CultureInfo.InvariantCulture) + info.Extension.ToLowerInvariant());
        var partial = target + ".partial"; // never in the listing, never a version
        try
        {
            // ReadWrite and Delete sharing let the copy run while the owning app still has the
            // file open; 1 << 20 is a 1 MiB buffer used with asynchronous I/O.
            await using (var from = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 20, true))
            await using (var to = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20, true))
                await from.CopyToAsync(to, ct);
            // FileInfo caches its attributes, so without Refresh the check below would always see
            // the old time and never detect a save made during the copy.
            info.Refresh();
            if (info.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture) != written)
            { File.Delete(partial); return SnapshotOutcome.Busy; } // saved while we copied; next pass has the whole file
            File.Move(partial, target, overwrite: true);
        }
        catch (IOException)
        {
            if (File.Exists(partial)) File.Delete(partial);
            return SnapshotOutcome.Busy;
        }
        catch (OperationCanceledException)
        {
            if (File.Exists(partial)) File.Delete(partial);
            throw;
        }
        // The stamp is recorded only after a successful move, so a Busy result keeps the old stamp
        // and the next call copies again.
        await File.WriteAllTextAsync(stamp, written, ct);
        // Burst merge: the previous version (not the one just written) is replaced when it's
        // inside the window. Skipped when the fresh version is older than the previous one —
        // clock jumps must not delete history by this rule.
        var previous = Versions(folder).FirstOrDefault(v => v.Path != target);
        // Example: previous at 10:00 and now 10:07 gives 7 minutes, under 10, so the 10:00 file is
        // deleted and Replaced is returned; at 10:12 both versions stay.
        if (!keep && previous is not null && now - previous.TakenAt < Burst && now >= previous.TakenAt)
        {
            File.Delete(previous.Path);
            return SnapshotOutcome.Replaced;
        }
        return SnapshotOutcome.Taken;
    }

    /// <summary>Moves a copy the caller already made into this file's profile as a new version,
    /// stepping the stamp a second at a time if that version name is taken.
    /// No stamp check or burst-merging: the caller already knows this file's bytes.</summary>
    public SnapshotOutcome Adopt(string source, string copy, DateTime now)
    {
        if (!File.Exists(copy)) return SnapshotOutcome.Missing;
        var folder = FolderFor(source);
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "source.txt"), source);
        // The source's extension wins so that versions match the original; the copy's extension is
        // used only when the source has none.
        var ext = Path.GetExtension(source) is { Length: > 0 } e ? e.ToLowerInvariant() : Path.GetExtension(copy).ToLowerInvariant();
        var target = Path.Combine(folder, now.ToString(TimeFormat, CultureInfo.InvariantCulture) + ext);
        // Example: if the 12-00-00 name exists, it tries 12-00-01, then 12-00-02, until a name is
        // free, so Adopt never overwrites a version.
        for (var n = 1; File.Exists(target); n++)
            target = Path.Combine(folder, now.AddSeconds(n).ToString(TimeFormat, CultureInfo.InvariantCulture) + ext);
        File.Move(copy, target);
        return SnapshotOutcome.Taken;
    }

    /// <summary>All profiles, newest version first per profile, profiles ordered by their newest
    /// version. Folders without source.txt or without any version are skipped.</summary>
    public IReadOnlyList<SnapshotFile> List()
    {
        // A missing root means nothing has been taken yet, and it is reported as an empty list.
        if (!Directory.Exists(Root)) return Array.Empty<SnapshotFile>();
        var files = new List<SnapshotFile>();
        foreach (var folder in Directory.GetDirectories(Root))
        {
            var srcFile = Path.Combine(folder, "source.txt");
            if (!File.Exists(srcFile)) continue;
            var versions = Versions(folder);
            if (versions.Count > 0) files.Add(new SnapshotFile(File.ReadAllText(srcFile).Trim(), folder, versions));
        }
        // Versions[0] always exists here, because only folders with at least one version were
        // added.
        return files.OrderByDescending(f => f.Versions[0].TakenAt).ToList();
    }

    /// <summary>Graduated retention: everything ≤24h, one per day ≤30d, one
    /// per week after; then the oldest survivors go until the total fits the budget. The newest
    /// version of each file is never reaped, budget or not. Returns freed bytes.</summary>
    public long Prune(DateTime now, long budgetBytes)
    {
        long freed = 0;
        var survivors = new List<SnapshotVersion>(); // tier survivors still holding bytes
        // Each profile's newest path goes in here, so the budget pass below can skip it.
        var newest = new HashSet<string>();
        foreach (var file in List())
        {
            newest.Add(file.Versions[0].Path);
            var days = new HashSet<DateTime>();
            var weeks = new HashSet<(int Year, int Week)>();
            foreach (var v in file.Versions) // newest-first, so Add's first-wins is the newest of each slot
            {
                var age = now - v.TakenAt;
                // A version survives if it is at most a day old, is the profile's newest, or is
                // the first one seen for its calendar day (up to 30 days) or its ISO week (older).
                // Add returns false for a slot that is already filled, which sends that version to
                // Delete. Example: three versions on one day ten days ago keep only the latest.
                if (age <= TimeSpan.FromDays(1) || v.Path == file.Versions[0].Path
                    || (age <= TimeSpan.FromDays(30) ? days.Add(v.TakenAt.Date) : weeks.Add((ISOWeek.GetYear(v.TakenAt), ISOWeek.GetWeekOfYear(v.TakenAt)))))
                    survivors.Add(v);
                else freed += Delete(v);
            }
        }
        // Versions that failed to delete in the tier pass are not in survivors, so they don't
        // count toward this total.
        var total = survivors.Sum(v => v.Size);
        // Oldest first, newest versions excluded. Example: survivors of 300, 200 and 100 MB
        // (newest) against 350 MB: deleting 300 leaves 300, which fits, so the loop stops. If only
        // newest versions remain, the total can stay above the budget.
        foreach (var v in survivors.Where(v => !newest.Contains(v.Path)).OrderBy(v => v.TakenAt))
        {
            if (total <= budgetBytes) break;
            total -= v.Size;
            freed += Delete(v);
        }
        return freed;
    }

    /// <summary>Writes the version next to the source (Desktop when that folder is gone) as
    /// "name (snapshot d MMM HH-mm).ext" — restoring a whole file is a CHOICE, never done in
    /// place (a restore under a running app loses work, and the current state must stay
    /// recoverable). Returns the path written.</summary>
    public string RestoreCopy(SnapshotFile file, SnapshotVersion version)
    {
        var dir = Path.GetDirectoryName(file.Source);
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
            dir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        var name = Path.GetFileNameWithoutExtension(file.Source);
        var ext = Path.GetExtension(file.Source);
        // Invariant culture fixes the month abbreviation whatever the user's locale; minute
        // precision means two versions from the same minute share a base name.
        var stamp = version.TakenAt.ToString("d MMM HH-mm", CultureInfo.InvariantCulture);
        var target = Path.Combine(dir, $"{name} (snapshot {stamp}){ext}");
        // Collisions get a counter starting at 2 (then 3, and so on), so File.Copy below never
        // meets an existing file.
        for (var n = 2; File.Exists(target); n++) target = Path.Combine(dir, $"{name} (snapshot {stamp}) {n}{ext}");
        File.Copy(version.Path, target);
        return target;
    }

    private string FolderFor(string source)
    {
        // Lower-casing before hashing gives paths that differ only in case the same profile; the
        // key is 8 hex characters, which is 32 bits of the hash.
        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source.ToLowerInvariant()))).Substring(0, 8);
        // Turning backslashes into slashes lets GetFileName find the last segment whichever
        // separator the path uses; any other invalid characters become underscores.
        var name = Path.GetFileName(source.Replace('\\', '/'));
        foreach (var bad in Path.GetInvalidFileNameChars()) name = name.Replace(bad, '_');
        return Path.Combine(Root, name + "-" + key);
    }

    /// <summary>
    /// Files whose names don't parse exactly as TimeFormat are ignored, so stray files in a profile
    /// folder are never listed or pruned.
    /// </summary>
    private static List<SnapshotVersion> Versions(string folder) =>
        Directory.GetFiles(folder)
            .Select(f => (Path: f, Name: Path.GetFileNameWithoutExtension(f)))
            .Where(f => !f.Path.EndsWith(".txt") && !f.Path.EndsWith(".partial")) // bookkeeping files and unfinished copies are not versions
            .Select(f => DateTime.TryParseExact(f.Name, TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var t)
                ? new SnapshotVersion(f.Path, t, new FileInfo(f.Path).Length) : null)
            .OfType<SnapshotVersion>()
            .OrderByDescending(v => v.TakenAt)
            .ToList();

    /// <summary>
    /// Returns the bytes actually freed, or 0 when the file is locked or protected, so Prune's
    /// freed total counts only real deletions.
    /// </summary>
    private static long Delete(SnapshotVersion v)
    {
        try { File.Delete(v.Path); return v.Size; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { return 0; } // in use or protected — budget retries next pass
    }
}
