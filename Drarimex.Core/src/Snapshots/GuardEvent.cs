/*
 * The readings CrashGuard is fed and the alert it gives back. GuardEvent.Why puts the program and
 * the reason into the plain words the snapshot page and Rhino's copy request show.
 */
namespace Drarimex.Core.Snapshots;

/// <summary>One program's reading: processor cores in use since the last reading, memory, and whether it hangs.</summary>
public sealed record AppSample(string App, double CpuCores, long WorkingSetBytes, bool NotResponding);

/// <summary>The machine's reading: its memory and whether it is slowing down for heat.</summary>
public sealed record SystemSample(long TotalRamBytes, long AvailableRamBytes, bool HeatThrottling);

/// <summary>A program crossed a line at a moment, for a reason.</summary>
public sealed record GuardEvent(string App, GuardReason Reason, DateTime At)
{
    /// <summary>"Rhino had been working much longer than usual".</summary>
    public string Why => Reason switch
    {
        GuardReason.NotResponding => $"{App} stopped responding",
        GuardReason.LongOperation => $"{App} had been working much longer than usual",
        GuardReason.MemoryClimbing => $"{App} kept taking more memory",
        GuardReason.LowMemory => $"This computer was running low on memory with {App} open",
        _ => $"This computer was running hot with {App} open",
    };
}
