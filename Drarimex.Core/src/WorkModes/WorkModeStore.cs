/*
 * Persists work-mode settings, the current session and recent history as indented JSON files in
 * one folder. Each file is read through a tolerant loader and written via a temporary file that
 * then replaces the target, and every history entry is also passed to YearStatsStore in the same
 * folder.
 */
using System.Text.Json;
using Drarimex.Core.Recap;

namespace Drarimex.Core.WorkModes;

public sealed class WorkModeStore(string folder)
{
    public static string DefaultFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Drarimex");

    private string SettingsFile => Path.Combine(folder, "workmode-settings.json");
    private string SessionFile => Path.Combine(folder, "workmode-session.json");
    private string HistoryFile => Path.Combine(folder, "workmode-history.json");

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// A missing or unparsable file yields fresh default settings.
    /// </summary>
    public WorkModeSettings LoadSettings() => Read<WorkModeSettings>(SettingsFile) ?? new WorkModeSettings();
    public void SaveSettings(WorkModeSettings s) => Write(SettingsFile, s);

    public WorkModeSession? LoadSession() => Read<WorkModeSession>(SessionFile);
    public void SaveSession(WorkModeSession s) => Write(SessionFile, s);
    /// <summary>
    /// A missing session file is simply ignored.
    /// </summary>
    public void ClearSession() { if (File.Exists(SessionFile)) File.Delete(SessionFile); }

    public IReadOnlyList<WorkModeHistoryEntry> LoadHistory() => Read<List<WorkModeHistoryEntry>>(HistoryFile) ?? [];

    /// <summary>
    /// Prepend then Take(20) keeps the newest entry first: with 20 stored entries, a new one lands
    /// at index 0 and the oldest is dropped.
    /// </summary>
    public void AddHistory(WorkModeHistoryEntry e)
    {
        // Write to historical items - last 20 (work + game).
        Write(HistoryFile, LoadHistory().Prepend(e).Take(20).ToList());
        // And to the annual file, which is kept forever: the history alone only holds the last 20 entries.
        new YearStatsStore(folder).Add(e);
    }

    // Tolerant: a corrupt file reads as missing instead of failing.
    private static T? Read<T>(string file)
    {
        // Only JSON errors are caught; I/O failures such as a locked file still propagate.
        try { return File.Exists(file) ? JsonSerializer.Deserialize<T>(File.ReadAllText(file), Json) : default; }
        catch (JsonException) { return default; }
    }

    private void Write<T>(string file, T value)
    {
        // The folder is created on first write, since reads tolerate it being absent.
        Directory.CreateDirectory(folder);
        var tmp = file + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(value, Json));
        File.Move(tmp, file, overwrite: true);
    }
}
