/*
 * Keeps suggestions on disk, as a JSON list, until they are sent. Add writes the file before
 * anything is sent, so a suggestion survives a failed send or a closed app; FlushAsync sends what
 * is waiting and keeps only what did not go.
 */
using System.Text.Json;

namespace Drarimex.Core.Suggestions;

public sealed class SuggestionOutbox(string file)
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly SemaphoreSlim _flushing = new(1, 1);
    private readonly object _gate = new();

    /// <summary>Queues a suggestion and saves the queue at once; an I/O failure reaches the caller.</summary>
    public void Add(Suggestion suggestion)
    {
        lock (_gate) Save([.. Pending(), suggestion]);
    }

    /// <summary>What is still waiting to be sent; a missing or damaged file reads as nothing.</summary>
    public IReadOnlyList<Suggestion> Pending()
    {
        lock (_gate)
        {
            try
            {
                return File.Exists(file) ? JsonSerializer.Deserialize<List<Suggestion>>(File.ReadAllText(file), Json) ?? [] : [];
            }
            catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
            {
                return [];
            }
        }
    }

    /// <summary>
    /// Sends each waiting suggestion while the sender is ready, then drops the ones that went. A
    /// network failure leaves the item in the queue for the next try.
    /// </summary>
    public async Task FlushAsync(ISuggestionSender sender, CancellationToken ct = default)
    {
        if (!sender.IsReady) return;
        await _flushing.WaitAsync(ct);
        try
        {
            var sent = new List<Suggestion>();
            foreach (var item in Pending())
            {
                try
                {
                    if (await sender.SendAsync(item, ct)) sent.Add(item);
                }
                catch (Exception e) when (e is HttpRequestException or IOException or TaskCanceledException)
                {
                    break;
                }
            }
            if (sent.Count == 0) return;
            // Read again, so an item added while sending is kept.
            lock (_gate) Save(Pending().Where(p => !sent.Contains(p)).ToList());
        }
        finally
        {
            _flushing.Release();
        }
    }

    private void Save(List<Suggestion> items)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
        var tmp = file + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(items, Json));
        File.Move(tmp, file, overwrite: true);
    }
}
