/*
 * Stands in for the start-up list in demo mode: a fixed set of common apps, with their switches
 * kept in memory by key and value name as Windows keeps them, so turning one off shows in the next
 * List and is undone through StartupAppFix like the real thing.
 */
using Drarimex.Core.Startup;

namespace Drarimex.App.Platform;

/// <summary>Start-up apps that are not really there, for the demo.</summary>
internal sealed class SampleStartupApps : IStartupApps
{
    private const string User = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
    private const string Machine = @"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";

    private static readonly StartupEntry[] Entries =
    [
        Entry("Steam", "Steam", @"C:\Program Files (x86)\Steam\steam.exe", "-silent"),
        Entry("Discord", "Discord", @"C:\Users\you\AppData\Local\Discord\app-1.0.9042\Discord.exe", "--start-minimized"),
        Entry("Spotify", "Spotify", @"C:\Users\you\AppData\Roaming\Spotify\Spotify.exe", "/minimized"),
        Entry("OneDrive", "Microsoft OneDrive", @"C:\Program Files\Microsoft OneDrive\OneDrive.exe", "/background"),
        Entry("Adobe Creative Cloud", "Creative Cloud", @"C:\Program Files\Adobe\Adobe Creative Cloud\ACC\Creative Cloud.exe", "--showwindow=false", StartupScope.AllUsers),
        Entry("SecurityHealth", "Windows Security notification icon", @"C:\Windows\System32\SecurityHealthSystray.exe", "", StartupScope.AllUsers),
        Entry("LogiOptions", "Logitech Options", @"C:\Program Files\Logitech\LogiOptions\LogiOptions.exe", "/noui"),
    ];

    private static StartupEntry Entry(string name, string description, string exe, string arguments,
        StartupScope scope = StartupScope.CurrentUser) =>
        new(name, description, exe, $"\"{exe}\" {arguments}".Trim(), scope, true,
            scope == StartupScope.AllUsers ? Machine : User, name);

    /// <summary>Keyed by key + "\" + value name, case ignored, as the registry would.</summary>
    private readonly Dictionary<string, byte[]> _approvals = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The apps that are running now, and what they use.</summary>
    private readonly Dictionary<string, long> _running = new(StringComparer.OrdinalIgnoreCase)
    {
        [Entries[0].ExePath!] = 312_000_000,
        [Entries[1].ExePath!] = 486_000_000,
        [Entries[3].ExePath!] = 128_000_000,
        [Entries[4].ExePath!] = 254_000_000,
        [Entries[5].ExePath!] = 9_000_000,
    };

    public IReadOnlyList<StartupEntry> List() =>
        Entries.Select(e => e with { Enabled = StartupAppFix.IsOn(ReadApproval(e.ApprovalKey, e.ApprovalValue)) }).ToList();

    public byte[]? ReadApproval(string key, string value) => _approvals.GetValueOrDefault(key + "\\" + value);

    public void WriteApproval(string key, string value, byte[] bytes) => _approvals[key + "\\" + value] = bytes;

    public long? RunningBytes(string? exePath) =>
        exePath is not null && _running.TryGetValue(exePath, out var bytes) ? bytes : null;
}
