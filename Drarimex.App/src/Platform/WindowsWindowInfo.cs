/*
 * Window titles and CPU time of running processes, read through System.Diagnostics. A process
 * that has exited or refuses access reads as null.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace Drarimex.App.Platform;

/// <summary>A process's main window title and total processor time.</summary>
internal sealed class WindowsWindowInfo : IWindowInfo
{
    public string? Title(int pid) =>
        Read(pid, p => p.MainWindowTitle is { Length: > 0 } title ? title : null);

    public TimeSpan? CpuTime(int pid) => Read<TimeSpan?>(pid, p => p.TotalProcessorTime);

    private static T? Read<T>(int pid, Func<Process, T?> read)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return read(process);
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or Win32Exception or NotSupportedException)
        {
            return default;
        }
    }
}
