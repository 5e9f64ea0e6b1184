/*
 * Labels a suggestion by kind and sends it through a sender that reports whether it has a
 * destination set.
 */
namespace Drarimex.Core.Suggestions;

/// <summary>What kind of thoughts the suggester is holding.</summary>
public enum SuggestionKind { Suggestion, Problem, Other }

/// <summary>Sends a suggestion off. The boundary between the app and the world outside.</summary>
public interface ISuggestionSender
{
    /// <summary>True once there is somewhere set to send it to.</summary>
    bool IsReady { get; }

    /// <summary>
    /// Returns a bool for the attempt; IsReady tells whether any destination is configured.
    /// </summary>
    Task<bool> SendAsync(Suggestion suggestion, CancellationToken ct = default);
}
