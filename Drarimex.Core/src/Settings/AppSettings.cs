/*
 * Holds the app's preferences as an immutable record that AppSettingsStore serialises to JSON;
 * callers change values with a with-expression and save the whole record. A property missing from
 * the JSON keeps the default set here, so files written before that property existed still load
 * with sensible values.
 */
namespace Drarimex.Core.Settings;

public sealed record AppSettings
{
    public bool CloseToTray { get; init; } = true;
    public bool CheckForUpdates { get; init; } = true;
    public bool TrayNoteShown { get; init; }
    public DateTimeOffset? LastUpdateCheck { get; init; }

    /// <summary>The update version last attempted, if any.</summary>
    public string? AutoUpdateTried { get; init; }

    public bool EmptyRecycleBin { get; init; }

    public bool HeatAlerts { get; init; } = true;
    public bool FpsOverlay { get; init; }
    /// <summary>
    /// Stored as free text; nothing here checks it against a fixed set of corner names.
    /// </summary>
    public string OverlayCorner { get; init; } = "TopLeft";

    /// <summary>Weekly recap notice.</summary>
    public bool WeeklyRecap { get; init; } = true;

    /// <summary>Newest recap day already shown.</summary>
    public DateTime? LastRecapShown { get; init; }

    /// <summary>Keep Wi-Fi steady while Drarimex is running.</summary>
    public bool SteadyWifi { get; init; }

    public bool NvidiaStudio { get; init; }
    public string? NvidiaInstalledVersion { get; init; }
    public bool? NvidiaInstalledStudio { get; init; }

    /// <summary>The side chosen at first run: "Gaming" or "Creative"; null until chosen.</summary>
    public string? Side { get; init; }

    /// <summary>The Game Ready driver version already dealt with.</summary>
    public string? NvidiaNoted { get; init; }

    /// <summary>UI language code; "en" by default.</summary>
    public string Language { get; init; } = "en";
}
