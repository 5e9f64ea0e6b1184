/*
 * The file and full new content for one game, with its per-setting rows; HasChanges is true when
 * at least one row differs.
 */
using System.Collections.Generic;
using System.Linq;
using Drarimex.Core.Hardware;

namespace Drarimex.Core.Games
{
    /// <summary>
    /// What would be written to one game's configuration, and which settings that changes.
    /// </summary>
    public sealed record GamePlan(string GameId, string File, IReadOnlyList<GameSettingChange> Settings, string NewContent)
    {
        public bool HasChanges => Settings.Any(s => s.Changes);
    }
}
