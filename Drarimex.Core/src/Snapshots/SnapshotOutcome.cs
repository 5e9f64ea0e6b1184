namespace Drarimex.Core.Snapshots;

/// <summary>What asking for a picture came to.</summary>
public enum SnapshotOutcome
{
    /// <summary>A new picture exists.</summary>
    Taken,

    /// <summary>A new picture was asked for, and replaced the one that was there.</summary>
    Replaced,

    /// <summary>Asked for, but nothing has changed since the last one — there is nothing to gain from taking it.</summary>
    Unchanged,

    /// <summary>Another asking is in progress; this one came along behind it.</summary>
    Busy,

    /// <summary>This program is not running, so there is nothing of it to photograph.</summary>
    Missing,
}
