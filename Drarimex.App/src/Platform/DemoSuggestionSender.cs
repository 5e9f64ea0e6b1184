/*
 * The demo's suggestion sender: always ready, and every suggestion counts as sent without leaving
 * the PC.
 */
using Drarimex.Core.Suggestions;

namespace Drarimex.App.Platform;

/// <summary>Stands in for the form in <c>--demo</c>: posts to no one.</summary>
internal sealed class DemoSuggestionSender : ISuggestionSender
{
    public bool IsReady => true;

    public async Task<bool> SendAsync(Suggestion suggestion, CancellationToken ct = default)
    {
        await Task.Delay(600, ct); // let the view show its sending state
        return true;
    }
}
