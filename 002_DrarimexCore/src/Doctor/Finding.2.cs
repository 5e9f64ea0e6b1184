namespace Drarimex.Core.Doctor;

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
