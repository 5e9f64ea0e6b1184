/*
 * Describes how each supported game is recognised and tuned: an id, a display name, the executable
 * names it runs under and a plain note of its limits. FindFile locates its settings file, and Plan
 * takes a file path, that file's text and the computer's GamingPower to produce a GamePlan.
 * RobloxBoostLevel grades how far Roblox's settings favour frame rate.
 */
namespace Drarimex.Core.Games;

/// <summary>One game's way of honouring a launch option — a settings file, or a Windows behaviour.</summary>
public interface IGameProfile
{
    string Id { get; }                              // "cs2"
    string Name { get; }                            // "Counter-Strike 2"
    IReadOnlyList<string> ExeNames { get; }         // "cs2.exe"

    /// <summary>What this file cannot change — said plainly, never hidden.</summary>
    string Note { get; }

    /// <summary>Where this game keeps its settings, or null if it has none to give.</summary>
    string FindFile(GamePlaces places);

    GamePlan Plan(string file, string content, GamingPower pc);
}

/// <summary>How hard Roblox's settings lean towards frame rate.</summary>
public enum RobloxBoostLevel
{
    /// <summary>A weak GPU or a low-end CPU: the cheapest look, since it is the difference.</summary>
    Optimal,

    /// <summary>The middle ground, and the default.</summary>
    Balanced,

    /// <summary>Capped high, for a strong computer that is held back rather than limited.</summary>
    MaxFps,
}
