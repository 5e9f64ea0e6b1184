/*
 * Holds the records behind work modes: a priority question shown when several apps compete, the
 * session record of what a mode changed, the history entry left once a mode ends, and a lookup of
 * known background apps. The session record keeps each priority change with its earlier value,
 * which lets the change be traced back. The key built by KeyFor is the same for any order or
 * letter case of the same app names.
 */

namespace Drarimex.Core.WorkModes;

/// <summary>
/// A question Drarimex hasn't learned the answer to yet: a priority conflict
/// ("Premiere and Pr.exe are both open"). Each <see cref="Key"/> is remembered separately.
/// </summary>
public sealed record PriorityQuestion(string Key, IReadOnlyList<string> Apps)
{
    /// <summary>
    /// Two apps give "A and B are both open"; three give "A, B and C are open", with all but the
    /// last joined by commas.
    /// </summary>
    public string Title => Apps.Count == 2
        ? $"{Apps[0]} and {Apps[1]} are both open"
        : $"{string.Join(", ", Apps.Take(Apps.Count - 1))} and {Apps[^1]} are open";

    public string Text => "Which one goes first? Or share priority between them. Drarimex remembers your answer for these apps.";

    /// <summary>The same question when it names the same apps in the same order, so a tick that asks it again changes nothing.</summary>
    public bool Equals(PriorityQuestion? other) => other is not null && Key == other.Key && Apps.SequenceEqual(other.Apps);

    public override int GetHashCode() => Key.GetHashCode();

    /// <summary>The remembered answers' key for a prompt about these apps. Order doesn't matter.</summary>
    public static string KeyFor(IEnumerable<string> apps)
        => string.Join("|", apps.OrderBy(a => a, StringComparer.OrdinalIgnoreCase));
}

/// <summary>What Drarimex knows about what it changed, and when.</summary>
public sealed record WorkModeSession
{
    /// <summary>What set it off.</summary>
    public string Trigger { get; init; } = "";

    /// <summary>The first work mode that applied.</summary>
    public WorkModeKind Kind { get; init; } = WorkModeKind.Creative;

    /// <summary>Everything that applied; usually just <see cref="Kind"/>.</summary>
    public List<WorkModeKind> Kinds { get; init; } = [];

    /// <summary>The apps the user shares priority between.</summary>
    public List<string> Sharing { get; init; } = [];

    /// <summary>
    /// Defaults to the moment the record is built, in local time with its offset.
    /// </summary>
    public DateTimeOffset Since { get; init; } = DateTimeOffset.Now;

    /// <summary>
    /// Each power plan is kept as a pair: the plan value and its display name, one pair for the
    /// plan in effect before and one for the plan set; all four stay null unless given.
    /// </summary>
    public string? PreviousPlan { get; init; }
    public string? PreviousPlanName { get; init; }
    public string? SetPlan { get; init; }
    public string? SetPlanName { get; init; }

    /// <summary>
    /// Each entry carries its From priority, so the earlier value is kept beside the new one.
    /// </summary>
    public List<PriorityChange> Raised { get; init; } = [];
    public List<PriorityChange> Lowered { get; init; } = [];

    /// <summary>The user's app processes as they were at trigger time.</summary>
    public List<RunningProcess> AppProcesses { get; init; } = [];

    /// <summary>The app pid that had focus at trigger time.</summary>
    public int? FocusPid { get; init; }

    /// <summary>
    /// Demoted entries keep their earlier priority, while Throttled holds only process snapshots
    /// with no earlier value.
    /// </summary>
    public List<PriorityChange> Demoted { get; init; } = [];
    public List<RunningProcess> Throttled { get; init; } = [];
}

/// <summary>
/// One CPU-priority alteration and what it was before.
/// </summary>
public sealed record PriorityChange(int Pid, string ExeName, ProcessPriority From, ProcessPriority To);

/// <summary>One finished work mode for the app's own History pane.</summary>
public sealed record WorkModeHistoryEntry(
    string Trigger,
    DateTimeOffset Started,
    DateTimeOffset Ended,
    WorkModeKind Kind = WorkModeKind.Creative);

/// <summary>
/// Background apps Drarimex knows by name.
/// </summary>
public static class BackgroundApps
{
    /// <summary>
    /// Keys are exe file names, matched without regard to case, so "onedrive.exe" finds "OneDrive";
    /// values are the names shown to the user.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Known = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["OneDrive.exe"] = "OneDrive",
        ["Dropbox.exe"] = "Dropbox",
        ["GoogleDriveFS.exe"] = "Google Drive",
        ["CoreSync.exe"] = "Creative Cloud sync",
        ["iCloudDrive.exe"] = "iCloud Drive",
        ["iCloudPhotos.exe"] = "iCloud Photos",
        ["MEGAsync.exe"] = "MEGA",
        ["pCloud.exe"] = "pCloud",
        ["SearchProtocolHost.exe"] = "Windows Search",
    };
}
