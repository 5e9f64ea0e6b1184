/*
 * Lookups by process id for a title and CPU time, both nullable.
 */
namespace Drarimex.App.Platform;

public interface IWindowInfo
{
    string? Title(int pid);
    TimeSpan? CpuTime(int pid);
}
