/*
 * The work-mode choices as an immutable record that WorkModeStore keeps as JSON. A key missing
 * from the file keeps the default set here, as AppSettings does.
 */
namespace Drarimex.Core.WorkModes;

public sealed record WorkModeSettings
{
    /// <summary>Game mode starts by itself when a game runs.</summary>
    public bool Games { get; init; } = true;

    /// <summary>Work mode starts by itself when a creative app runs.</summary>
    public bool Creative { get; init; } = true;

    /// <summary>The app the mode is for goes first.</summary>
    public bool RaisePriority { get; init; } = true;

    /// <summary>The fastest power plan while the mode runs.</summary>
    public bool PowerPlan { get; init; } = true;

    /// <summary>Sync and other background apps wait while the mode runs.</summary>
    public bool QuietBackground { get; init; } = true;

    /// <summary>Catalogue names of the creative apps that do not start Work mode; all start by default.</summary>
    public HashSet<string> ExcludedApps { get; init; } = [];

    /// <summary>The remembered answers to priority questions: question key to the apps that go first.</summary>
    public Dictionary<string, List<string>> PriorityChoices { get; init; } = [];
}
