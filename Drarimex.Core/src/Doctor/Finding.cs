/*
 * Holds one matched rule after DoctorEngine.Examine has filled in its text, together with its fix
 * and the facts that made it match.
 */
namespace Drarimex.Core.Doctor;

/// <summary>
///     One thing the rules found wrong, already translated to sentences: what the UI shows and what
///     Fix runs or points at.
/// </summary>
public sealed record Finding
{
    /// <summary>Which rule produced this.</summary>
    public required string RuleId { get; init; }

    /// <summary>
    /// The key of the scope the rule matched in; one rule can yield several findings that differ
    /// only here.
    /// </summary>
    public required string Subject { get; init; }
    public required Impact Impact { get; init; }

    /// <summary>"No Wi-Fi adapter is installed." The thing to change, before the reason.</summary>
    public required string Title { get; init; }

    /// <summary>Why it is happening. May be empty.</summary>
    public required string Explanation { get; init; }

    public required Fix Fix { get; init; }

    /// <summary>The facts the finding was built from.</summary>
    public required IReadOnlyDictionary<string, object> Facts { get; init; }
}

/// <summary>How big a gain this suggestion buys.</summary>
public enum Impact { Minor, Moderate, Major }

/// <summary>
/// How a finding's "Fix" button is rendered, so a single fix flow can drive every
/// suggestion without hard-coding the UI.
/// </summary>
public enum FixKind
{
    /// <summary>The default flow: show "what to do", then the Fix / Get a quote / Do it myself tail.</summary>
    Guide,

    /// <summary>Apply automatically on the "Fix" click — no guide, no progress bar.</summary>
    Automatic,

    /// <summary>No Fix button; only the Open button (e.g. a link straight to the fixing settings page).</summary>
    Open,

    /// <summary>No Fix button; the check owns the whole card and its own buttons — a live, in-place solution.</summary>
    Review,
}
