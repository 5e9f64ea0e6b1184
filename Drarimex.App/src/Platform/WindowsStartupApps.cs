/*
 * Lists what starts with Windows the way Task Manager does: the Run keys of this user and of all
 * users (64- and 32-bit), and the Startup folders of both, each with the StartupApproved value that
 * holds its switch. A Run command's program is the quoted path or the text up to ".exe"; a shortcut's
 * is its target, read through the shell. The memory a running entry uses is the working set of
 * every process started from that program, read from WMI.
 */
using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Win32;
using Drarimex.Core.Startup;

namespace Drarimex.App.Platform;

/// <summary>This PC's start-up apps and their switches.</summary>
internal sealed class WindowsStartupApps : IStartupApps
{
    private const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Run32 = @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run";
    private const string Approved = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";
    private const string User = @"HKEY_CURRENT_USER\", Machine = @"HKEY_LOCAL_MACHINE\";

    public IReadOnlyList<StartupEntry> List()
    {
        var list = new List<StartupEntry>();
        FromRun(list, Registry.CurrentUser, Run, StartupScope.CurrentUser, User + Approved + "Run");
        FromRun(list, Registry.LocalMachine, Run, StartupScope.AllUsers, Machine + Approved + "Run");
        FromRun(list, Registry.LocalMachine, Run32, StartupScope.AllUsers, Machine + Approved + "Run32");
        FromFolder(list, Environment.GetFolderPath(Environment.SpecialFolder.Startup),
            StartupScope.CurrentUser, User + Approved + "StartupFolder");
        FromFolder(list, Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup),
            StartupScope.AllUsers, Machine + Approved + "StartupFolder");
        return list;
    }

    private void FromRun(List<StartupEntry> list, RegistryKey hive, string path, StartupScope scope, string approvalKey)
    {
        using var key = hive.OpenSubKey(path);
        if (key is null) return;
        foreach (var name in key.GetValueNames())
        {
            // Only values holding a command start anything.
            if (key.GetValue(name) is not string { Length: > 0 } command) continue;
            var exe = ExeOf(command);
            list.Add(new StartupEntry(name, DescriptionOf(exe), exe, command, scope,
                StartupAppFix.IsOn(ReadApproval(approvalKey, name)), approvalKey, name));
        }
    }

    private void FromFolder(List<StartupEntry> list, string folder, StartupScope scope, string approvalKey)
    {
        if (folder.Length == 0 || !Directory.Exists(folder)) return;
        foreach (var file in Directory.EnumerateFiles(folder))
        {
            // The switch is kept under the file's full name, shortcut ending included.
            var name = Path.GetFileName(file);
            if (name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
            var shortcut = name.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase);
            var exe = shortcut ? Shortcut.Target(file) : file;
            list.Add(new StartupEntry(shortcut ? name[..^4] : name, DescriptionOf(exe), exe, file, scope,
                StartupAppFix.IsOn(ReadApproval(approvalKey, name)), approvalKey, name));
        }
    }

    /// <summary>
    /// The quoted program, or the text up to ".exe", or the first word; for example
    /// "C:\Apps\Tool.exe" --tray gives C:\Apps\Tool.exe.
    /// </summary>
    private static string? ExeOf(string command)
    {
        var text = Environment.ExpandEnvironmentVariables(command.Trim());
        string path;
        if (text.StartsWith('"'))
        {
            var end = text.IndexOf('"', 1);
            if (end < 0) return null;
            path = text[1..end];
        }
        else
        {
            var exeAt = text.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            path = exeAt >= 0 ? text[..(exeAt + 4)] : text.Split(' ')[0];
        }
        return path.Length > 0 ? path : null;
    }

    /// <summary>The program's own description from its version block, or null when it has none.</summary>
    private static string? DescriptionOf(string? exe) =>
        exe is not null && File.Exists(exe) && FileVersionInfo.GetVersionInfo(exe).FileDescription?.Trim() is { Length: > 0 } text
            ? text : null;

    public byte[]? ReadApproval(string key, string value) => Registry.GetValue(key, value, null) as byte[];

    public void WriteApproval(string key, string value, byte[] bytes)
    {
        // Without administrator rights an all-users switch is refused with UnauthorizedAccessException;
        // SecurityException is turned into the same, so callers handle one exception type.
        try { Registry.SetValue(key, value, bytes, RegistryValueKind.Binary); }
        catch (SecurityException ex) { throw new UnauthorizedAccessException(ex.Message, ex); }
    }

    /// <summary>
    /// The working set of every process started from this program, added up; null when none runs.
    /// WQL escapes backslashes and quotes in the name with a backslash.
    /// </summary>
    public long? RunningBytes(string? exePath)
    {
        if (exePath is null) return null;
        try
        {
            var name = Path.GetFileName(exePath).Replace(@"\", @"\\").Replace("'", @"\'");
            using var searcher = new ManagementObjectSearcher(
                $"SELECT ExecutablePath, WorkingSetSize FROM Win32_Process WHERE Name = '{name}'");
            long? total = null;
            foreach (var process in searcher.Get())
                using (process)
                    if (string.Equals(process["ExecutablePath"] as string, exePath, StringComparison.OrdinalIgnoreCase))
                        total = (total ?? 0) + Convert.ToInt64(process["WorkingSetSize"]);
            return total;
        }
        catch (Exception ex) when (ex is ManagementException or COMException or UnauthorizedAccessException) { return null; }
    }
}
