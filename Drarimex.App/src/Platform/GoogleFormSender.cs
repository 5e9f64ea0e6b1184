/*
 * Sends a suggestion to a Google Form. No form is built in: its pre-filled link comes from the
 * DRARIMEX_SUGGESTION_FORM setting, made in the form's "Get pre-filled link" with the answers
 * {kind}, {text}, {contact}, {version} and {at}. Each entry.N of that link gets the suggestion's
 * field its answer names, posted to the form's formResponse address. Without a link the sender is
 * not ready, and the outbox keeps what is written.
 */
using System.Web;
using Drarimex.Core.Suggestions;

namespace Drarimex.App.Platform;

/// <summary>Posts suggestions to the form named by DRARIMEX_SUGGESTION_FORM.</summary>
internal sealed class GoogleFormSender : ISuggestionSender
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>The form's pre-filled link, or null when none is set.</summary>
    public static Uri? Link { get; set; } =
        Uri.TryCreate(Environment.GetEnvironmentVariable("DRARIMEX_SUGGESTION_FORM"), UriKind.Absolute, out var link) ? link : null;

    public bool IsReady => Link is not null && Entries(Link).Count > 0;

    public async Task<bool> SendAsync(Suggestion suggestion, CancellationToken ct = default)
    {
        if (Link is not { } link) return false;
        var fields = Entries(link).Select(e => KeyValuePair.Create(e.Key, e.Value switch
        {
            "{kind}" => suggestion.Kind.ToString(),
            "{text}" => suggestion.Text,
            "{contact}" => suggestion.Contact ?? "",
            "{version}" => suggestion.Version,
            _ => suggestion.At.ToString("yyyy-MM-dd HH:mm zzz"),
        }));
        // The pre-filled link opens the form (…/viewform); answers go to …/formResponse.
        var address = new Uri(link, link.AbsolutePath[..(link.AbsolutePath.LastIndexOf('/') + 1)] + "formResponse");
        using var response = await Http.PostAsync(address, new FormUrlEncodedContent(fields), ct);
        return response.IsSuccessStatusCode;
    }

    /// <summary>The link's entry.N answers that name one of the suggestion's fields.</summary>
    private static Dictionary<string, string> Entries(Uri link)
    {
        var query = HttpUtility.ParseQueryString(link.Query);
        return query.AllKeys
            .Where(k => k is not null && k.StartsWith("entry.", StringComparison.Ordinal)
                        && query[k] is "{kind}" or "{text}" or "{contact}" or "{version}" or "{at}")
            .ToDictionary(k => k!, k => query[k]!);
    }
}
