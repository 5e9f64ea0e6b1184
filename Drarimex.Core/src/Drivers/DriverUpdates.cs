/*
 * Sorts pending driver updates into readable categories and carries the outcome of an install
 * between two processes. DriverUpdate gets its category from Class through KindOf, and Ordered
 * sorts by that category. DriverInstallResult is written with ToJson by the elevated step and
 * rebuilt with FromJson by the other step. Summary then turns its lists and flags into one run of
 * sentences for display.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Drarimex.Core.Drivers;

/// <summary>
/// Graphics drivers go in first and system drivers last. Ordering graphics ahead of the rest means a
/// flood of minor drivers that came in together cannot push the one that matters off the page.
/// </summary>
public sealed record DriverUpdate(
        string Id,
        string Title,
        string Class,
        string Manufacturer,
        string Model,
        DateTime? Date,
        long Bytes)
{
    /// <summary>
    /// Recomputed from Class on every read, so Kind and IsGraphics always agree with KindOf: a
    /// Class of " display " trims and upper-cases to DISPLAY and gives Graphics.
    /// </summary>
    public string Kind => KindOf(Class);

    public bool IsGraphics => Kind == "Graphics";

    /// <summary>
    /// The Windows Update driver class, already translated. The class codes are not something a person
    /// recognises: "HID" is every keyboard and mouse, "USB" is a hub, and "MEDIA" is sound. A list of
    /// those reads like an error message. Anything not named here is reported as Other rather than
    /// guessed at.
    /// </summary>
    public static string KindOf(string driverClass)
    {
        // driverClass must not be null, since Trim is called on it; trimming and upper-casing make
        // the match ignore case and surrounding spaces.
        return driverClass.Trim().ToUpperInvariant() switch
        {
            "DISPLAY" => "Graphics",
            "NET" or "NETTRANS" or "NETCLIENT" or "NETSERVICE" => "Network",
            "MEDIA" or "AUDIOENDPOINT" or "AUDIOPROCESSINGOBJECT" => "Sound",
            "BLUETOOTH" => "Bluetooth",
            "MONITOR" => "Monitor",
            "HIDCLASS" or "KEYBOARD" or "MOUSE" => "Keyboard, mouse or controller",
            "USB" or "USBDEVICE" => "USB",
            "PRINTER" or "PRINTQUEUE" => "Printer",
            "IMAGE" or "CAMERA" => "Camera",
            "FIRMWARE" or "EXTENSION" or "SYSTEM" or "SOFTWARECOMPONENT" => "System",
            "HDC" or "DISKDRIVE" or "SCSIADAPTER" => "Storage",
            "BIOMETRIC" => "Fingerprint or face sign-in",
            _ => "Other",
        };
    }

    public static IReadOnlyList<DriverUpdate> Ordered(IEnumerable<DriverUpdate> updates)
    {
        // Ranks are 0 for Graphics, 1 for every other kind including Other, and 2 for System; ties
        // fall to the kind's name, then the title. Example: System "A", Network "B", Graphics "C"
        // come out as C, B, A.
        return updates
            .OrderBy(u => u.IsGraphics ? 0 : u.Kind == "System" ? 2 : 1)
            .ThenBy(u => u.Kind)
            .ThenBy(u => u.Title)
            .ToList();
    }
}

/// <summary>
/// One JSON object in, one out. The elevated step prints this as its last line and
/// the unelevated step reads it back; while it is elevated it writes nothing that a parser has to skip.
/// </summary>
public sealed record DriverInstallResult
{
    /// <summary>
    /// ToJson and FromJson share these options, so both steps read and write the same shape;
    /// unindented output keeps the whole object on the single line the reader expects.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    /// <summary>
    /// Starts empty so Summary can take Count without a null check.
    /// </summary>
    public List<string> Installed { get; init; } = [];

    public List<string> Failed { get; init; } = [];

    public bool RestartNeeded { get; init; }

    public bool RestorePointMade { get; init; }

    /// <summary>
    /// What stopped everything, when the whole step failed rather than a particular driver. Null when
    /// the step ran and individual drivers are what is in <see cref="Failed"/>.
    /// </summary>
    public string? Error { get; init; }

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    /// <summary>
    /// A JSON literal null deserializes to null, and the fallback then makes Summary read "No
    /// result."; malformed text throws JsonException instead of reaching the fallback.
    /// </summary>
    public static DriverInstallResult FromJson(string json)
        => JsonSerializer.Deserialize<DriverInstallResult>(json, Json) ?? new DriverInstallResult { Error = "No result." };

    /// <summary>
    /// The line the page shows under the Update Drivers buttons.
    ///
    /// What worked is said before what did not, and what did not is said plainly, because the reason a
    /// driver is still missing matters to the person looking at it: it would otherwise look as though
    /// pressing the button had done nothing.
    /// </summary>
    public string Summary
    {
        get
        {
            // An Error is ignored once anything installed, so successes are still reported; with
            // nothing installed, the Error alone is returned even when Failed has entries.
            if (Error is not null && Installed.Count == 0)
            {
                return Error;
            }

            var parts = new List<string>();

            if (Installed.Count > 0)
            {
                parts.Add(
                    Installed.Count == 1
                        ? "1 driver installed."
                        : $"{Installed.Count} drivers installed.");
            }

            if (Failed.Count > 0)
            {
                // A single failure is named by its entry, while several are only counted: Failed
                // ["A", "B"] gives "2 could not be installed".
                parts.Add(
                    Failed.Count == 1
                        ? $"{Failed[0]} could not be installed; Windows Update will offer it again."
                        : $"{Failed.Count} could not be installed; Windows Update will offer them again.");
            }

            if (RestartNeeded)
            {
                parts.Add("Restart the PC to finish.");
            }

            // The rollback advice appears only when something installed, and the restore-point
            // sentence is added only when RestorePointMade is true.
            if (Installed.Count > 0)
            {
                parts.Add(RestorePointMade
                    ? "Windows made a restore point first. If a device misbehaves, Device Manager › the device › Roll back driver puts the old one back."
                    : "If a device misbehaves, Device Manager › the device › Roll back driver puts the old one back.");
            }

            // Example: 2 installed, none failed, restart needed, no restore point gives "2 drivers
            // installed. Restart the PC to finish. If a device misbehaves…"; with nothing at all
            // set, the result is an empty string.
            return string.Join(" ", parts);
        }
    }
}
