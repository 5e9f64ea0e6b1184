/*
 * How this copy of Drarimex sits on the PC: whether it runs from its per-user install folder, and
 * whether this user's Run key opens it at sign-in. Starting with Windows writes the Run value with
 * --background, so the app comes up in the tray rather than in front.
 */
using Microsoft.Win32;

namespace Drarimex.App.Platform;

/// <summary>The installed copy and its start with Windows, for this Windows user only.</summary>
public static class Install
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunName = "Drarimex";

    /// <summary>Where the installer puts Drarimex for one user: %LocalAppData%\Programs\Drarimex.</summary>
    public static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Drarimex");

    /// <summary>True when this process runs from the install folder, not from a download or a build.</summary>
    public static bool IsInstalled
        => Environment.ProcessPath is { } exe
           && Path.GetFullPath(exe).StartsWith(Path.GetFullPath(Folder) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Whether this user's Run key starts Drarimex at sign-in. Setting it writes this copy's path,
    /// or removes the value; a refused write throws UnauthorizedAccessException or SecurityException.
    /// </summary>
    public static bool StartsWithWindows
    {
        get
        {
            using var k = Registry.CurrentUser.OpenSubKey(RunKey);
            return k?.GetValue(RunName) is string;
        }
        set
        {
            using var k = Registry.CurrentUser.CreateSubKey(RunKey, writable: true);
            if (value) k.SetValue(RunName, "\"" + Environment.ProcessPath + "\" --background", RegistryValueKind.String);
            else k.DeleteValue(RunName, throwOnMissingValue: false);
        }
    }
}
