/*
 * One suggestion as the user wrote it, with the app's version and the moment it was written.
 */
namespace Drarimex.Core.Suggestions;

/// <param name="Contact">How to reach the writer, or null when they left none.</param>
public sealed record Suggestion(SuggestionKind Kind, string Text, string? Contact, string Version, DateTimeOffset At);
