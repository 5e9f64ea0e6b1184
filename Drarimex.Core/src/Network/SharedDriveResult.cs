using System.IO;

namespace Drarimex.Core.Network;

/// <summary>How a shared drive answered a series of timed opens.</summary>
/// <param name="Name">Label shown in the row, usually the drive letter.</param>
/// <param name="Path">Folder to open, for example `M:\` or `\\server\share`.</param>
/// <param name="Times">How long each attempt took, in the order they ran.</param>
/// <param name="Reached">Whether any attempt answered.</param>
public sealed record SharedDriveResult(string Name, string Path, IReadOnlyList<TimeSpan> Times, bool Reached)
{
    /// <summary>The middle attempt once sorted, so one scheduling stall costs nothing.</summary>
    public TimeSpan? Typical => Times.Count == 0 ? null : Times.Order().ElementAt(Times.Count / 2);

    /// <summary>What the answer time feels like: under 60 ms fast, under 250 ms fine, under 1.5 s slow, beyond that very slow.</summary>
    public DriveSpeed Speed => !Reached || Typical is not { } t ? DriveSpeed.Offline
        : t.TotalMilliseconds < 60 ? DriveSpeed.Fast
        : t.TotalMilliseconds < 250 ? DriveSpeed.Fine
        : t.TotalMilliseconds < 1500 ? DriveSpeed.Slow
        : DriveSpeed.VerySlow;

    /// <summary>A word for the answer time.</summary>
    public string Verdict => Speed switch
    {
        DriveSpeed.Fast => "Fast",
        DriveSpeed.Fine => "Fine",
        DriveSpeed.Slow => "Slow",
        DriveSpeed.VerySlow => "Very slow",
        _ => "Not reachable"
    };

    /// <summary>What to do about it, written for someone who uses the drive rather than someone who runs a server.</summary>
    public string Advice => Speed switch
    {
        DriveSpeed.Fast => "Opening and saving files here should feel like a local drive.",
        DriveSpeed.Fine => "Normal for a shared drive over the office network.",
        DriveSpeed.Slow => "Opening folders and saving large files will lag. If it is usually faster, the network or the server is busy; a wired connection helps if you are on Wi-Fi.",
        DriveSpeed.VerySlow => "Apps may freeze while they save here. Save to the PC first and copy across, or ask whoever runs the server; Wi-Fi or VPN is often the cause.",
        _ => "Windows cannot reach it right now: the network, the VPN or the server is down. Drarimex's project copies keep working and catch up when it is back."
    };
}
