/*
 * What Drarimex knows about common start-up programs, by file name: whether they can wait until
 * they are opened, should stay, or are part of Windows. A program it doesn't know is Unknown.
 */
using Drarimex.Core.Startup;

namespace Drarimex.Core.Audit;

public static class StartupAdviceBook
{
    private const string Opens = "Opens in a moment when you start it yourself.";
    private const string Syncs = "Keeps your files in sync, which it can only do while it runs.";

    private static readonly Dictionary<string, (StartupAdvice Advice, string? Note)> Book = new(StringComparer.OrdinalIgnoreCase)
    {
        ["SecurityHealthSystray.exe"] = (StartupAdvice.Essential, "Windows Security's icon and warnings."),
        ["ctfmon.exe"] = (StartupAdvice.Essential, "Windows typing and input languages."),
        ["RtkAudUService64.exe"] = (StartupAdvice.Essential, "The sound card's driver service."),
        ["OneDrive.exe"] = (StartupAdvice.Keep, Syncs),
        ["Dropbox.exe"] = (StartupAdvice.Keep, Syncs),
        ["GoogleDriveFS.exe"] = (StartupAdvice.Keep, Syncs),
        ["Drarimex.exe"] = (StartupAdvice.Keep, "Runs work modes, copies and alerts from the tray."),
        ["Steam.exe"] = (StartupAdvice.CanWait, Opens),
        ["EpicGamesLauncher.exe"] = (StartupAdvice.CanWait, Opens),
        ["Battle.net.exe"] = (StartupAdvice.CanWait, Opens),
        ["EADesktop.exe"] = (StartupAdvice.CanWait, Opens),
        ["Discord.exe"] = (StartupAdvice.CanWait, Opens),
        ["Spotify.exe"] = (StartupAdvice.CanWait, Opens),
        ["Teams.exe"] = (StartupAdvice.CanWait, Opens),
        ["ms-teams.exe"] = (StartupAdvice.CanWait, Opens),
        ["Zoom.exe"] = (StartupAdvice.CanWait, Opens),
        ["msedge.exe"] = (StartupAdvice.CanWait, "Starts Edge early so it opens faster; it costs memory all day."),
        ["Creative Cloud.exe"] = (StartupAdvice.CanWait, "Adobe apps start it themselves when they need it."),
        ["iTunesHelper.exe"] = (StartupAdvice.CanWait, "Only needed when an iPhone is plugged in."),
    };

    /// <summary>
    /// The advice for a program, by its file name; Unknown with no note for the rest. The name is
    /// cut at either slash, since these are Windows paths wherever Core runs.
    /// </summary>
    public static (StartupAdvice Advice, string? Note) For(string? exePath) =>
        exePath is not null && Book.TryGetValue(exePath[(exePath.LastIndexOfAny(['\\', '/']) + 1)..], out var entry)
            ? entry
            : (StartupAdvice.Unknown, null);
}
