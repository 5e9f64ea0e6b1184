/*
 * Turns finished game sessions into report rows, and runs the Games screen. GamesViewModel listens
 * to the process watcher. On each change it re-applies the gaming boost at most every 30 seconds
 * and records which known game executables are running. When one of them disappears, it schedules
 * an automatic match eight seconds later. The match runs off the dispatcher, saves each changed
 * result and raises AutoMatched. Open rebuilds the game cards from the hardware profile and starts
 * a two-second timer that has each card check whether it is running, until Leave stops it.
 */
using System.Collections.ObjectModel;
using Drarimex.Core;
using Drarimex.Core.Games;
using Drarimex.Core.Hardware;
using Drarimex.Core.Restore;
using Drarimex.Core.Sensors;
using Drarimex.Core.WorkModes;

namespace Drarimex.App.ViewModels;

/// <summary>
/// What a finished session looks like on the report: the verdict, and the measured
/// frame rate, load and heat behind it.
/// </summary>
/// <param name="Session">What you played, and the verdict on how it went.</param>
public sealed record GameReportItem(GameSession Session)
{
    /// <summary>The game that was played.</summary>
    public string Title => Session.Game;

    /// <summary>When it was played, and for how long.</summary>
    public string When =>
        $"{Session.Started.LocalDateTime:ddd d MMM, HH:mm} · played {Format.Duration(Session.Length)}";

    /// <summary>The one-line verdict given after a session.</summary>
    public string Headline => Session.Headline;

    /// <summary>The fuller answer under it.</summary>
    public string Explanation => Session.Explanation;

    /// <summary>How the verdict reads: <c>Warning</c>, <c>Okay</c> or <c>Good</c>.</summary>
    public string Tone => Session.Rating switch
    {
        GameRating.TooHot or GameRating.Struggling => "Warning",
        GameRating.GpuMaxed or GameRating.CpuLimited => "Okay",
        _ => "Good"
    };

    /// <summary>Frame rate, load and heat, each in the same plain words the live screens use —
    /// the same three signals with the same thresholds, now about a session that is over.</summary>
    public IReadOnlyList<GameReportFact> Facts
    {
        get
        {
            // A measurement the session never recorded adds no row, so a session with no readings
            // gives an empty list.
            List<GameReportFact> rows = [];

            if (Session.Frames is { } frames)
            {
                rows.Add(new("Frame rate", $"{frames.AvgFps:0} FPS", $"dipped to {frames.LowFps:0} FPS at its lowest"));
                // The stutter count picks the wording: 0 gives "no noticeable stutters", 1 gives
                // the singular, and 3 gives "3 noticeable stutters".
                rows.Add(new("Smoothness", frames.Smoothness,
                    frames.Stutters switch
                    {
                        0 => "no noticeable stutters",
                        1 => "1 noticeable stutter",
                        var count => $"{count} noticeable stutters"
                    }));
            }

            if (Session.GpuUseAvg is { } gpu) rows.Add(new("Graphics card", Effort(gpu), $"{gpu:0}% busy on average"));
            if (Session.BusiestThreadAvg is { } cpu) rows.Add(new("Processor", Effort(cpu), $"busiest thread {cpu:0}% busy on average"));

            if (Session.GpuTempPeak is { } temp)
                rows.Add(new("Temperature", temp < 70 ? "Cool" : temp < 80 ? "Warm" : temp < 87 ? "Hot" : "Very hot", $"{temp:0} °C at its hottest"));

            return rows;
        }
    }

    /// <summary>
    /// How hard a part worked, in the plain words the live screens use (the same readings,
    /// the same thresholds, now about a session that is over).
    /// </summary>
    static string Effort(double percent)
        => percent < 40 ? "Light work" : percent < 75 ? "Moderate" : percent < 90 ? "Busy" : "Flat out";
}

/// <summary>
/// One row on the report: what the session measured.
/// </summary>
/// <param name="Label">What is being measured.</param>
/// <param name="Word">How it went, in a few plain words.</param>
/// <param name="Detail">The number behind the words.</param>
public sealed record GameReportFact(string Label, string Word, string Detail);

/// <summary>
/// The Games screen: each game Drarimex knows, and what it will do for it. One
/// <see cref="GameItem"/> per game that is actually installed; the rest are named once,
/// in a line, rather than as cards that would say nothing.
/// </summary>
public sealed class GamesViewModel : ObservableObject
{
    readonly AppServices services;
    readonly Func<HardwareProfile?> profile;
    /// <summary>
    /// The same set instance is handed to every GameItem that Open creates, so it outlives each
    /// rebuild of Games.
    /// </summary>
    readonly HashSet<string> _expanded = ["roblox"];
    /// <summary>
    /// Ticks on the UI thread every two seconds, only between Open and Leave.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer _watch = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// WatchGamesAsync can be entered again while an earlier call is still awaiting; this flag
    /// keeps a second match from starting meanwhile.
    /// </summary>
    bool _matching;
    /// <summary>Last time the boost in force was checked, so it is re-applied at most every 30 seconds.</summary>
    DateTime _boostChecked;
    string _powerTitle = "", _powerWhy = "";
    public ObservableCollection<GameItem> Games { get; } = [];
    public string OtherGames { get; private set; } = "";

    /// <summary>
    /// Fires once games have been matched automatically, with their names.
    /// </summary>
    public event Action<IReadOnlyList<string>>? AutoMatched;

    /// <summary>Game processes running as of the last tick, to notice one leaving.</summary>
    HashSet<string> _gamesRunning = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// When the next match is due. Starts at once: a session that was running when
    /// Drarimex opened counts as a launch.
    /// </summary>
    DateTime? _due = DateTime.UtcNow;

    public GamesViewModel(AppServices services, Func<HardwareProfile?> profile)
    {
        this.services = services;
        this.profile = profile;
        _watch.Tick += (_, _) =>
        {
            foreach (var game in Games) game.CheckRunning();
        };

        // Watches the running processes for a game, and matches a few seconds after one
        // has closed again.
        services.Watcher.Changed += running => _ = WatchGamesAsync(running);
    }

    /// <summary>
    /// Matching when games start is on by default, and this is the switch.
    /// Off, only the buttons match.
    /// </summary>
    public bool MatchAutomatically
    {
        get => services.Games.Auto.Enabled;
        set
        {
            // Saves a copy of the current automatic settings with only Enabled changed; the getter
            // reads the saved value back.
            services.Games.SaveAuto(services.Games.Auto with { Enabled = value });
            Raise(nameof(MatchAutomatically));
            Raise(nameof(AutoText));
            // Switching on makes a match due at once, though it only runs on the next watcher
            // change.
            if (value) _due = DateTime.UtcNow; // a game may already be running
        }
    }

    public string AutoText => MatchAutomatically
        ? "Automatic. Each game is matched once, a few seconds after it closes. Settings you change in a game yourself are kept; a new graphics card or screen matches it again."
        : "Off. Nothing changes until you press Apply.";

    /// <summary>
    /// Nothing else calls this; it runs only on watcher changes, so a due match waits for the next
    /// change after its time.
    /// </summary>
    async Task WatchGamesAsync(IReadOnlyList<RunningProcess> running)
    {
        // Keep the gaming boost applied, checked at most every 30 seconds.
        if (DateTime.UtcNow - _boostChecked > TimeSpan.FromSeconds(30) && profile() is { } confirmedProfile)
        {
            // The timestamp is set before the await, so a call arriving during the boost does not
            // start another one.
            _boostChecked = DateTime.UtcNow;
            var confirmedPower = GamingPower.Of(confirmedProfile);
            try
            {
                await Task.Run(() => services.Games.Boost.KeepApplied(confirmedPower));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The next check, 30 seconds on, tries again.
            }
        }

        // Every executable name of every game profile, compared without regard to case.
        var known = services.Games.Profiles.SelectMany(p => p.ExeNames)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only running processes that belong to a known game are kept.
        var now = running.Select(p => p.ExeName).Where(known.Contains)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // A game left: allow a few seconds for it to finish writing its settings out
        // before matching.
        if (_gamesRunning.Any(e => !now.Contains(e)))
            _due = DateTime.UtcNow.AddSeconds(8);
        // For example, if the last tick had game.exe and this one does not, the match becomes due
        // eight seconds from now.
        _gamesRunning = now;

        // The match is skipped if one is already running, nothing is due, the time has not come,
        // automatic matching is off, or the PC has not been read yet.
        if (_matching || _due is not { } due || DateTime.UtcNow < due
            || !MatchAutomatically || profile() is not { } h)
            return;
        // Clearing the due time means each due time is used once; another match needs another game
        // to close or the switch to be turned on again.
        _due = null;
        _matching = true;
        try
        {
            // Off the dispatcher, so a slow save cannot stall the window.
            var power = GamingPower.Of(h);
            // Each returned pair holds the game, whose Name is reported, and the restore point
            // that is saved to the store.
            var changed = await Task.Run(() => services.Games.MatchAutomatically(power, now));
            if (changed.Count == 0) return;
            foreach (var d in changed) await services.Store.SaveAsync(d.Point);
            AutoMatched?.Invoke(changed.Select(d => d.Game.Name).ToList());
            // The timer runs only while the screen is open, so the cards are rebuilt only when
            // someone can see them.
            if (_watch.IsEnabled) Open(); // show what each one now has
        }
        finally
        {
            // Reset even on the early return for no changes or on an exception, so later matches
            // are not blocked.
            _matching = false;
        }
    }

    /// <summary>Stop watching for a launch while Games is not on screen.</summary>
    public void Leave() => _watch.Stop();

    public bool HasOtherGames => OtherGames.Length > 0;
    /// <summary>
    /// While the profile is still unknown this stays false, so the empty state does not show before
    /// the PC has been read.
    /// </summary>
    public bool NoGames => Games.Count == 0 && profile() is not null;
    public string PowerTitle { get => _powerTitle; private set => Set(ref _powerTitle, value); }
    public string PowerWhy { get => _powerWhy; private set => Set(ref _powerWhy, value); }

    public void Open()
    {
        Raise(nameof(MatchAutomatically));
        Raise(nameof(AutoText));
        // Without a profile, the existing cards stay as they are and the timer is not started.
        if (profile() is not { } h)
        {
            PowerTitle = "Reading this PC…";
            return;
        }
        var power = GamingPower.Of(h);
        PowerTitle = $"{power.TierName} for games · aiming for {power.TargetFps} frames a second";
        PowerWhy = $"{power.Why} Your screen is {power.Width}×{power.Height} at {power.RefreshHz} Hz, so frames beyond {power.TargetFps} would never be seen: the rest goes into how games look.";
        // Every card is rebuilt from scratch. Open itself is passed in, so a card can ask for the
        // whole screen to be rebuilt.
        Games.Clear();
        var items = services.Games.Profiles.Select(game => new GameItem(game, power, services, Open, _expanded)).ToList();
        foreach (var g in items.Where(i => i.IsFound)) Games.Add(g);
        var absent = items.Where(i => !i.IsFound).Select(i => i.Name).ToList();
        // For example, two missing games give "A, B", and none gives an empty string, which hides
        // the line through HasOtherGames.
        OtherGames = absent.Count == 0 ? "" : string.Join(", ", absent);
        Raise(nameof(OtherGames));
        Raise(nameof(HasOtherGames));
        Raise(nameof(NoGames));
        _watch.Start();
    }
}

/// <summary>
/// One row of what applying a game's settings would change.
/// </summary>
/// <param name="Setting">What would change.</param>
/// <param name="Before">What the game has now.</param>
/// <param name="After">What it would have.</param>
/// <param name="Why">Why that is the choice to make.</param>
/// <param name="Changes">Whether this setting is actually moving.</param>
public sealed record SettingRow(string Setting, string Before, string After, string Why, bool Changes);
