/*
 * A single before-and-after row of a game profile; equal values still show but don't count as a
 * change.
 */
using Drarimex.Core.Hardware;

namespace Drarimex.Core.Games
{
    /// <summary>
    /// One setting a game profile would change, for the human's eyes.
    /// </summary>
    public sealed record GameSettingChange(string Setting, string Before, string After, string Why)
    {
        public bool Changes => Before != After;
    }
}
