/*
 * Stores each RestorePoint as its own indented JSON file in one folder, named from the point's Id,
 * and reads them all back for the history list. SaveAsync is the only write path. MarkUndoneAsync
 * saves a copy with UndoneAt set under the same Id, so it replaces the earlier file instead of
 * adding a second one.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Drarimex.Core.Restore;

/// <summary>
/// Reads and writes the restore-point history.
///
/// One file per action rather than one growing array so a crash mid-write
/// can damage only that action, and so undoing one never disturbs another.
/// </summary>
public sealed class RestorePointStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// The directory that holds every record; it need not exist until the first save creates it.
    /// </summary>
    private string folder;

    public RestorePointStore(string folder) => this.folder = folder;

    /// <summary>Default location, under the local application data folder.</summary>
    public static string DefaultFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Drarimex", "RestorePoints");

    public async Task SaveAsync(RestorePoint point, CancellationToken ct = default)
    {
        Directory.CreateDirectory(folder);
        var path = PathFor(point.Id);

        // Write beside then move, so a crash cannot leave a truncated record
        // that the next read would drop silently.
        var temp = path + ".tmp";
        await using (var stream = File.Create(temp))
            await JsonSerializer.SerializeAsync(stream, point, Json, ct);
        // Overwrite lets a second save of the same Id, such as marking it undone, replace the old
        // record in one step. A leftover .tmp from an interrupted write is never listed, because
        // its name does not end in .json.
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>Every record, newest first.</summary>
    public async Task<IReadOnlyList<RestorePoint>> ListAsync(CancellationToken ct = default)
    {
        // No folder means nothing was ever saved, so the history is empty rather than an error.
        if (!Directory.Exists(folder)) return Array.Empty<RestorePoint>();

        var points = new List<RestorePoint>();
        foreach (var path in Directory.EnumerateFiles(folder, "*.json"))
        {
            // Only malformed JSON is skipped; a file that cannot be opened still throws out of the
            // whole listing.
            try
            {
                await using var stream = File.OpenRead(path);
                var point = await JsonSerializer.DeserializeAsync<RestorePoint>(stream, Json, ct);
                if (point is not null) points.Add(point);
            }
            catch (JsonException) { /* a damaged record is skipped, not fatal */ }
        }
        return points.OrderByDescending(p => p.CreatedAt).ToList();
    }

    /// <summary>Marks a record undone. The files it points at are restored separately.</summary>
    public Task MarkUndoneAsync(RestorePoint point, CancellationToken ct = default) =>
        SaveAsync(point with { UndoneAt = DateTimeOffset.Now }, ct);

    /// <summary>
    /// Only letters and digits are kept, so separators and dots stay out of the name. A default Id
    /// of 32 hex digits passes through unchanged.
    /// </summary>
    private string PathFor(string id) =>
        Path.Combine(folder, string.Concat(id.Where(char.IsLetterOrDigit)) + ".json");
}
