using System.Text.Json;

namespace Drarimex.Core.Restore;

/// <summary>
/// A record of one action, kept so it can be stepped back.
///
/// The restore point records what was moved where, so that a moved item
/// can be put back.
/// </summary>
public sealed record RestorePoint
{
    /// <summary>Stable identifier; also the file name.</summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");

    /// <summary>When the action ran.</summary>
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.Now;

    /// <summary>What kind of action this was, as stable text.</summary>
    public required string Action { get; init; }

    /// <summary>Operation title — shown in the list.</summary>
    public required string Title { get; init; }

    /// <summary>The change log, one line per thing done, in the same form shown to the user.</summary>
    public required string Change { get; init; }

    /// <summary>
    /// Where things that previously lived somewhere can be found, as
    /// original path -> quarantined path. Empty for actions that only ever
    /// added things or changed settings.
    /// </summary>
    public IReadOnlyDictionary<string, string> Previous { get; init; }
        = new Dictionary<string, string>();

    /// <summary>When the user undid it, or null while it still stands.</summary>
    public DateTimeOffset? UndoneAt { get; init; }

    /// <summary>
    /// Whether there is anything here to undo. False for actions that only
    /// read — the row is kept as history.
    /// </summary>
    public bool CanUndo { get; init; } = true;

    /// <summary>Bytes this action took out of the way, where that is the point.</summary>
    public long? BytesFreed { get; init; }
}
