/*
 * Switches a start-up app on or off the way Task Manager does: by writing its StartupApproved
 * value, whose first byte is even while the app may start and odd once it is turned off, followed
 * by the time it was turned off. Change returns a restore point holding the bytes that were there
 * before (empty when there were none, which Windows reads as on), and the undo writes them back.
 */
using Drarimex.Core.Doctor;
using Drarimex.Core.Restore;
using Drarimex.Core.Startup;

namespace Drarimex.App.Platform;

/// <summary>
/// Lets the restore list undo a start-up switch. The switches are flipped from their own page, so
/// applying as a fix refuses outright.
/// </summary>
public sealed class StartupAppFix(IStartupApps apps) : IFixHandler
{
    public const string Id = "startup-app";

    public string Action => Id;

    /// <summary>
    /// Writes the entry's new state and returns what undoes it. An all-users entry throws
    /// UnauthorizedAccessException without administrator rights, before anything changes.
    /// </summary>
    public static RestorePoint Change(IStartupApps apps, StartupEntry entry, bool on)
    {
        var before = apps.ReadApproval(entry.ApprovalKey, entry.ApprovalValue);
        apps.WriteApproval(entry.ApprovalKey, entry.ApprovalValue, Approval(on));
        return new RestorePoint
        {
            Action = Id,
            Title = "Start-up apps: " + entry.Name,
            Change = entry.Name + (on ? " starts with Windows again" : " no longer starts with Windows"),
            Previous = new Dictionary<string, string>
            {
                ["key"] = entry.ApprovalKey,
                ["value"] = entry.ApprovalValue,
                ["bytes"] = before is null ? "" : Convert.ToBase64String(before),
            },
        };
    }

    public Task<RestorePoint> ApplyAsync(Finding finding, CancellationToken ct = default) =>
        throw new NotSupportedException("Start-up apps are changed from their own page.");

    public Task UndoAsync(RestorePoint point, CancellationToken ct = default) => Task.Run(() =>
    {
        // No bytes before means Windows had never been told, which it reads as on.
        var bytes = point.Previous["bytes"] is { Length: > 0 } saved ? Convert.FromBase64String(saved) : Approval(true);
        apps.WriteApproval(point.Previous["key"], point.Previous["value"], bytes);
    }, ct);

    /// <summary>A missing or empty value counts as on, as it does for Windows.</summary>
    internal static bool IsOn(byte[]? approval) => approval is not { Length: > 0 } || (approval[0] & 1) == 0;

    /// <summary>Twelve bytes: 2 for on, or 3 for off followed at offset 4 by the time it went off.</summary>
    internal static byte[] Approval(bool on)
    {
        var bytes = new byte[12];
        bytes[0] = on ? (byte)2 : (byte)3;
        if (!on) BitConverter.TryWriteBytes(bytes.AsSpan(4), DateTime.UtcNow.ToFileTimeUtc());
        return bytes;
    }
}
