/*
 * Lists the reasons a running program may be watched, from a hung window to long work, climbing
 * memory, a large share of memory or heat.
 */
namespace Drarimex.Core.Snapshots;

/// <summary>Why Drarimex wants a look at a program — most of these are perfectly ordinary.</summary>
public enum GuardReason
{
    /// <summary>It is showing "(Not Responding)" — the definite one.</summary>
    NotResponding,

    /// <summary>Loading or copying or saving, and carrying on.</summary>
    LongOperation,

    /// <summary>Taking more memory all the time, and carrying on.</summary>
    MemoryClimbing,

    /// <summary>A lot of what this computer has, in one place.</summary>
    LowMemory,

    Heat,
}
