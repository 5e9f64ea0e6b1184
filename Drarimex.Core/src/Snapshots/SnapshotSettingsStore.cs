/*
 * Loads and saves the snapshot settings as indented JSON in one file. Load falls back to a
 * default-constructed SnapshotSettings when the file is missing, holds JSON null, or can't be read
 * or parsed. Save creates the parent folder and writes the file directly.
 */
using System.IO;
using System.Text.Json;

namespace Drarimex.Core.Snapshots;

/// <summary>%LocalAppData%\Drarimex\snapshot-settings.json.</summary>
public sealed class SnapshotSettingsStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private string _file;

    public SnapshotSettingsStore(string file) { _file = file; }

    public static string DefaultFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Drarimex", "snapshot-settings.json");

    public SnapshotSettings Load()
    {
        try
        {
            return File.Exists(_file) ? JsonSerializer.Deserialize<SnapshotSettings>(File.ReadAllText(_file), Json) ?? new() : new();
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        { return new(); }
    }

    public void Save(SnapshotSettings s)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        File.WriteAllText(_file, JsonSerializer.Serialize(s, Json));
    }
}
