/*
 * Tests the suggestion outbox that keeps unsent items on disk until a sender accepts them, and the
 * updater that reads a JSON feed, offers a newer version and checks the installer's SHA-256. A
 * local HttpListener serves the feed and installer, and the static Updater.Feed is set per step
 * and cleared afterwards.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Drarimex.Core.Suggestions;
using Drarimex.Core.Updates;

namespace Drarimex.Core.Tests;

public sealed class SuggestionsAndUpdatesTests : TempFolderTests
{
    /// <summary>
    /// Readiness is fixed, each attempt is recorded, and the callback decides success or throws.
    /// </summary>
    private sealed class Sender(bool ready, Func<Suggestion, bool> send) : ISuggestionSender
    {
        public bool IsReady => ready;
        public List<Suggestion> Tried { get; } = [];
        public Task<bool> SendAsync(Suggestion s, CancellationToken ct = default)
        {
            Tried.Add(s);
            return Task.FromResult(send(s));
        }
    }

    private static Suggestion Item(string text) =>
        new(SuggestionKind.Suggestion, text, null, "1.0.0", new DateTimeOffset(2026, 5, 1, 9, 0, 0, TimeSpan.Zero));

    [Fact]
    public async Task OutboxKeepsWhatWasNotSentAcrossAReload()
    {
        var file = Path.Combine(Dir, "suggestions.json");
        var outbox = new SuggestionOutbox(file);
        outbox.Add(Item("first"));
        outbox.Add(Item("second"));

        await outbox.FlushAsync(new Sender(ready: false, _ => true));
        // A sender that isn't ready gets nothing, and a fresh outbox on the same file still sees
        // both items.
        Assert.Equal(2, new SuggestionOutbox(file).Pending().Count);

        // Only the item the sender accepts is removed.
        await outbox.FlushAsync(new Sender(true, s => s.Text == "first"));
        Assert.Equal([Item("second")], new SuggestionOutbox(file).Pending());

        // A throwing send counts as not sent, and the exception does not escape FlushAsync.
        await outbox.FlushAsync(new Sender(true, _ => throw new HttpRequestException("offline")));
        Assert.Equal([Item("second")], new SuggestionOutbox(file).Pending());

        await outbox.FlushAsync(new Sender(true, _ => true));
        Assert.Empty(new SuggestionOutbox(file).Pending());
    }

    [Fact]
    public void DamagedOutboxReadsAsEmpty()
    {
        var file = Path.Combine(Dir, "suggestions.json");
        File.WriteAllText(file, "{ not json");
        var outbox = new SuggestionOutbox(file);

        Assert.Empty(outbox.Pending());
        // A damaged file reads as empty, and the next Add writes over it.
        outbox.Add(Item("kept"));
        Assert.Equal([Item("kept")], new SuggestionOutbox(file).Pending());
    }

    /// <summary>Serves one fixed body at http://127.0.0.1:port/ for each request.</summary>
    private static (HttpListener Server, Uri Address) Serve(Func<string, byte[]> body)
    {
        // Binding to port 0 lets the system pick a free port, which is read and released for the
        // HttpListener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var server = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        server.Start();
        // Answers each request by path until the listener stops; the callback reads the test's
        // current feed value each time.
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var context = await server.GetContextAsync();
                var bytes = body(context.Request.Url!.AbsolutePath);
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        });
        return (server, new Uri($"http://127.0.0.1:{port}/feed.json"));
    }

    [Fact]
    public async Task UpdaterOffersOnlyANewerVersionAndRefusesABrokenFeed()
    {
        var installer = Encoding.UTF8.GetBytes("installer bytes");
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(installer));
        var feed = "";
        // Any path other than /feed.json gets the installer, so the feed's relative url resolves
        // to it.
        var (server, address) = Serve(path => path == "/feed.json" ? Encoding.UTF8.GetBytes(feed) : installer);
        try
        {
            Updater.Feed = null;
            Assert.Null(await Updater.CheckAsync(new Version(1, 0, 0)));
            // Neither a missing feed nor a file URI gives an update.
            Updater.Feed = new Uri(Path.Combine(Path.GetTempPath(), "feed.json"));
            Assert.Null(await Updater.CheckAsync(new Version(1, 0, 0)));

            Updater.Feed = address;
            feed = JsonSerializer.Serialize(new { version = "1.2.0", notes = "Faster scans.", url = "setup.exe", sha256 = hash });
            // 1.2.0 is newer than 1.1.9, so it is offered.
            var update = await Updater.CheckAsync(new Version(1, 1, 9));
            Assert.Equal((new Version(1, 2, 0), "Faster scans."), (update!.Version, update.Notes));

            var downloaded = await Updater.DownloadAsync(update);
            Assert.Equal(installer, File.ReadAllBytes(downloaded));
            File.Delete(downloaded);
            // A hash that doesn't match the bytes makes the download fail with
            // InvalidDataException.
            await Assert.ThrowsAsync<InvalidDataException>(() => Updater.DownloadAsync(update with { Sha256 = new string('0', 64) }));

            // Same version as installed: nothing to offer.
            Assert.Null(await Updater.CheckAsync(new Version(1, 2, 0)));

            feed = "<html>not a feed</html>";
            await Assert.ThrowsAsync<JsonException>(() => Updater.CheckAsync(new Version(1, 0, 0)));
            feed = """{ "version": "soon", "url": "setup.exe" }""";
            // A version string that doesn't parse is reported as a JsonException, like non-JSON
            // text.
            await Assert.ThrowsAsync<JsonException>(() => Updater.CheckAsync(new Version(1, 0, 0)));
        }
        finally
        {
            // Feed is static, so it is cleared for other tests.
            Updater.Feed = null;
            server.Stop();
        }
    }
}
