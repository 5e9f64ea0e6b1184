/*
 * Drarimex's own updates. A feed, a small JSON file, names the newest version, its notes and where
 * its installer is. No feed address is built in: it is set through DRARIMEX_UPDATE_FEED (or
 * Updater.Feed), and with none set no update is ever offered. Failures reach the caller as
 * HttpRequestException, TaskCanceledException, JsonException, IOException, InvalidDataException or
 * Win32Exception, the kinds Settings catches.
 */
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace Drarimex.Core.Updates;

/// <summary>A newer version, as the feed describes it.</summary>
/// <param name="Installer">Where its installer is downloaded from.</param>
/// <param name="Sha256">The installer's SHA-256 in hex, or null when the feed gives none.</param>
public sealed record AvailableUpdate(Version Version, string Notes, Uri Installer, string? Sha256);

public static class Updater
{
    /// <summary>The feed's address, from the DRARIMEX_UPDATE_FEED setting; null, or one that isn't http or https, means no updates.</summary>
    public static Uri? Feed { get; set; } =
        Uri.TryCreate(Environment.GetEnvironmentVariable("DRARIMEX_UPDATE_FEED"), UriKind.Absolute, out var feed) ? feed : null;

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    private sealed record FeedEntry(string? Version, string? Notes, string? Url, string? Sha256);

    /// <summary>
    /// The feed's version when it is newer than <paramref name="current"/> (this program's own
    /// version when not given), else null.
    /// </summary>
    public static async Task<AvailableUpdate?> CheckAsync(Version? current = null, CancellationToken ct = default)
    {
        if (Feed is null || Feed.Scheme != Uri.UriSchemeHttp && Feed.Scheme != Uri.UriSchemeHttps) return null;
        var json = await Http.GetStringAsync(Feed, ct);
        var entry = JsonSerializer.Deserialize<FeedEntry>(json, Json)
                    ?? throw new JsonException("The update feed is empty.");
        if (!Version.TryParse(entry.Version, out var version) || !Uri.TryCreate(Feed, entry.Url, out var installer))
            throw new JsonException("The update feed has no readable version or installer address.");

        current ??= Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0, 0);
        return Three(version) > Three(current)
            ? new AvailableUpdate(version, entry.Notes ?? "", installer, entry.Sha256)
            : null;
    }

    /// <summary>Downloads the installer to a temporary file and checks it against the feed's hash.</summary>
    public static async Task<string> DownloadAsync(AvailableUpdate update, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        var path = Path.Combine(Path.GetTempPath(), $"Drarimex-{update.Version.ToString(3)}-{Path.GetFileName(update.Installer.LocalPath)}");
        using var response = await Http.GetAsync(update.Installer, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        var total = response.Content.Headers.ContentLength;

        // Hashed as it is written, so the installer isn't read a second time to check it.
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using (var from = await response.Content.ReadAsStreamAsync(ct))
        await using (var to = File.Create(path))
        {
            var buffer = new byte[81920];
            long done = 0;
            int read;
            while ((read = await from.ReadAsync(buffer, ct)) > 0)
            {
                await to.WriteAsync(buffer.AsMemory(0, read), ct);
                sha.AppendData(buffer, 0, read);
                done += read;
                if (total > 0) progress?.Report((double)done / total.Value);
            }
        }

        if (update.Sha256 is { } expected)
        {
            var actual = Convert.ToHexString(sha.GetHashAndReset());
            if (!actual.Equals(expected, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(path);
                throw new InvalidDataException("The downloaded installer is not the one the update feed names.");
            }
        }
        return path;
    }

    /// <summary>
    /// Starts the installer. <paramref name="installed"/> says this copy is installed and is being
    /// replaced, <paramref name="quiet"/> asks for no windows, and <paramref name="reopenInTray"/>
    /// has Drarimex open again in the tray rather than in front.
    /// </summary>
    public static void RunInstaller(string path, bool installed, bool quiet, bool reopenInTray)
    {
        string[] flags = [installed ? "/UPDATE" : "", quiet ? "/QUIET" : "", reopenInTray ? "/BACKGROUND" : ""];
        Process.Start(new ProcessStartInfo(path, string.Join(" ", flags.Where(f => f != ""))) { UseShellExecute = true });
    }

    private static Version Three(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0));
}
