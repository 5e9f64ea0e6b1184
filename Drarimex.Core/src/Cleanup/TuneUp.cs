/*
 * Holds whether the weekly cleanup is on, when it last ran and its one-line result, and saves that
 * state as indented JSON in a single file. Load returns a fresh, disabled state when the file is
 * missing, holds JSON null, or fails to read or parse. Save writes a temporary copy and then moves
 * it over the real file.
 */
namespace Drarimex.Core.Cleanup;

using System.Text.Json;

/// <summary>
/// Whether the periodic cleanup is switched on, and what it last did. Small and
/// written once a week at most, so JSON is the right tool rather than picking
/// the format apart by hand.
/// </summary>
public sealed record TuneUpState
{
    /// <summary>One week: often enough to keep the drive tidy, rare enough not to nag.</summary>
    public static readonly TimeSpan Every = TimeSpan.FromDays(7);

    public bool Enabled { get; init; }
    /// <summary>
    /// Null means it has never run, which IsDue treats as due. A run exactly seven days later is
    /// also due, because the comparison is &gt;=.
    /// </summary>
    public DateTimeOffset? LastRun { get; init; }
    public string LastSummary { get; init; } = "";

    /// <summary>Whether a scheduled run has fallen due. Never having run counts as due.</summary>
    public bool IsDue(DateTimeOffset now) => Enabled && (LastRun is not { } last || now - last >= Every);

    /// <summary>"Freed 2.1 GB · 3 fixes to look at", the one line left on screen afterwards.</summary>
    public static string Summary(long bytesFreed, int newFindings) =>
        (bytesFreed > 0 ? $"Freed {FormatBytes(bytesFreed)}" : "Nothing to clear")
        + " · " + newFindings switch { 0 => "no new fixes", 1 => "1 fix to look at", var n => $"{n} fixes to look at" };

    /// <summary>
    /// Binary units, shown as whole KB and MB but GB with one optional decimal: 5,242,880 bytes
    /// gives "5 MB", 2,254,857,830 gives "2.1 GB", and a few hundred bytes gives "0 KB".
    /// </summary>
    private static string FormatBytes(long b) =>
        b < 1024L * 1024 ? $"{b / 1024d:0} KB" :
        b < 1024L * 1024 * 1024 ? $"{b / (1024d * 1024):0} MB" : $"{b / (1024d * 1024 * 1024):0.#} GB";
}

public sealed class TuneUpStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private string file;

    public TuneUpStore(string file) => this.file = file;

    public static string DefaultFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Drarimex", "tune-up.json");

    public TuneUpState Load()
    {
        try
        {
            return File.Exists(file) ? JsonSerializer.Deserialize<TuneUpState>(File.ReadAllText(file), Json) ?? new() : new();
        }
        catch (Exception ex) when (ex is JsonException or IOException) { return new(); }
    }

    public void Save(TuneUpState s)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        string tmp = file + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(s, Json));
        // Because the .tmp is written first, a write that is cut short leaves the previous
        // tune-up.json untouched.
        File.Move(tmp, file, overwrite: true);
    }
}
