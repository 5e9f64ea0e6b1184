namespace Drarimex.Core.Quiet;

/// <summary>
/// One setting Quiet Windows can turn off: the values it writes and, for a setting Windows does
/// not let apps change, what to tell the user instead.
/// </summary>
public sealed record QuietTweak(
    string Id,
    string Title,
    string Description,
    IReadOnlyList<RegValue> Values,
    string? IfRefused = null);
