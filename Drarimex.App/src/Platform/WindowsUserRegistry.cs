/*
 * Reads, writes and deletes DWORD values under the current user's registry hive. Announce then
 * broadcasts a settings change so that the shell picks up the new values.
 */
using Microsoft.Win32;
using Drarimex.Core.Quiet;

namespace Drarimex.App.Platform;

/// <summary>Talks to HKEY_CURRENT_USER of whoever is running the app — never machine-wide keys, which a normal account clearly can't change.</summary>
internal sealed class WindowsUserRegistry : IUserRegistry
{
    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint msg, IntPtr wParam, string lParam, uint flags, uint timeout, out IntPtr result);

    public int? Read(string key, string name)
    {
        using var k = Registry.CurrentUser.OpenSubKey(key);
        // A missing key or value, or a value that is not an int, reads as null.
        return k?.GetValue(name) is int v ? v : null;
    }

    public void Write(string key, string name, int value)
    {
        try
        {
            // CreateSubKey creates the key path when it is missing. SecurityException is rethrown
            // as UnauthorizedAccessException, so callers handle one exception type.
            using var k = Registry.CurrentUser.CreateSubKey(key, writable: true)!;
            k.SetValue(name, value, RegistryValueKind.DWord);
        }
        catch (System.Security.SecurityException ex) { throw new UnauthorizedAccessException(ex.Message, ex); }
    }

    public void Delete(string key, string name)
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(key, writable: true);
            // A missing key or value is not an error.
            k?.DeleteValue(name, throwOnMissingValue: false);
        }
        catch (System.Security.SecurityException ex) { throw new UnauthorizedAccessException(ex.Message, ex); }
    }

    // Explorer picks most changes up only after a settings broadcast.
    public static void Announce()
    {
        // Sends one broadcast for each area name, and each one waits at most 1000 ms.
        foreach (var area in new[] { "TraySettings", "Policy", "ImmersiveColorSet" })
            SendMessageTimeout((IntPtr)0xFFFF, WM_SETTINGCHANGE, IntPtr.Zero, area, 2, 1000, out _);
    }

    private const uint WM_SETTINGCHANGE = 0x001A;
}
