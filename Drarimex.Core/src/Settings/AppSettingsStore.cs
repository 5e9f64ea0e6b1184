/*
 * Reads and writes AppSettings as indented JSON. Load returns defaults for a missing file, JSON
 * null, or a read or parse failure. Save writes a sibling .tmp file and then moves it over the
 * real one.
 */
using System.IO;
using System.Text.Json;

namespace Drarimex.Core.Settings;

/// <summary>%LocalAppData%\Drarimex\settings.json. Missing or undecodable → defaults (a user
/// who hand-edited to garbage still gets an app that opens).</summary>
public sealed class AppSettingsStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private string _file;

    public AppSettingsStore(string file) { _file = file; }

    public static string DefaultFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Drarimex", "settings.json");

    public AppSettings Load()
    {
        try
        {
            // Deserialize returns null for a file containing only JSON null, and ?? turns that
            // into defaults.
            return File.Exists(_file) ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_file), Json) ?? new() : new();
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        { return new(); }
    }

    public void Save(AppSettings s)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        var tmp = _file + ".tmp"; // atomic enough: a write that dies mid-way leaves the old file
        File.WriteAllText(tmp, JsonSerializer.Serialize(s, Json));
        // Overwrite lets the move replace the existing settings in one step, instead of deleting
        // the old file first.
        File.Move(tmp, _file, overwrite: true);
    }
}
