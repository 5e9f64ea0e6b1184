/*
 * Loads every game's stored frame-rate points, makes one selectable chip per game with the most
 * recently played first, and charts the chosen game's last 60 sessions. LoadAsync reads the
 * history off the UI thread, rebuilds the chips and keeps the current game if it still has points,
 * then ShowAsync collects settings-change markers, gets the headline figures from FpsTrend and has
 * Draw turn points into chart coordinates. Pressing a chip goes through Select, which re-shows
 * from the points already loaded without reading history again. Each non-null report from
 * Sessions.Changed repeats the whole load.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Media;
using Drarimex.App.Platform;
using Drarimex.Core.Restore;
using Drarimex.Core.Sensors;

namespace Drarimex.App.ViewModels;

/// <summary>Each game's average frame rate over the sessions measured. One chip per game picks the game charted.</summary>
public sealed class FpsHistoryViewModel : ObservableObject
{
    public const double ChartWidth = 640, ChartHeight = 150;

    private readonly AppServices _services;
    private string? _game;
    private List<FpsPoint> _all = [];
    private List<FpsMarker> _demoMarkers = [];

    public FpsHistoryViewModel(AppServices services)
    {
        _services = services;
        // Only a non-null report triggers a reload, and the load is queued on the UI dispatcher
        // because it rebuilds bound collections.
        services.Sessions.Changed += s => { if (s is not null) Application.Current?.Dispatcher.BeginInvoke(LoadAsync); };
        // The label ends in the game name because ShowAsync picks demo markers by that ending and
        // then relabels them.
        if (services.IsDemo)
            _demoMarkers = [new(DateTimeOffset.Now.Date.AddDays(-15), "Game settings matched Fortnite")];
    }

    public bool HasHistory => _all.Count > 0;
    public bool NoHistory => !HasHistory;

    public string NoHistoryText => _services.Sessions.Fps.Status == FpsAccess.Ready
        ? "Nothing measured yet. Play a game for a few minutes and its frame rate shows up here, session by session."
        : "Turn on frame-rate measurement in Game reports, then play: each game's frame rate shows up here, session by session.";

    public ObservableCollection<FpsGameChip> Games { get; } = [];
    public string Title { get; private set; } = "";
    public string Stats { get; private set; } = "";
    public string Summary { get; private set; } = "";
    public string? SinceChange { get; private set; }
    public bool HasSinceChange => SinceChange is not null;
    public PointCollection AvgLine { get; private set; } = [];
    public PointCollection LowLine { get; private set; } = [];
    public ObservableCollection<FpsChartDot> Dots { get; } = [];
    public ObservableCollection<FpsChartMarker> Markers { get; } = [];
    public string TopLabel { get; private set; } = "";
    public string BottomLabel { get; private set; } = "";
    public string FirstDate { get; private set; } = "";
    public string LastDate { get; private set; } = "";

    public async Task LoadAsync()
    {
        _all = await Task.Run(() => _services.Sessions.FpsHistory.Load());

        // Ordering by each game's newest session makes the last game played the first chip and the
        // default choice.
        var games = _all.GroupBy(p => p.Game).OrderByDescending(g => g.Max(p => p.When)).Select(g => g.Key).ToList();
        // The selected game survives a reload unless it no longer has points; with no history at
        // all _game becomes null and ShowAsync leaves the chart as it was.
        if (_game is null || !games.Contains(_game)) _game = games.FirstOrDefault();
        Games.Clear();
        foreach (var game in games)
            Games.Add(new FpsGameChip(game, game == _game, () => Select(game)));

        Raise(nameof(HasHistory));
        Raise(nameof(NoHistory));
        Raise(nameof(NoHistoryText));
        await ShowAsync();
    }

    private void Select(string game)
    {
        _game = game;
        foreach (var chip in Games)
            chip.IsSelected = chip.Name == game;
        _ = ShowAsync();
    }

    private async Task ShowAsync()
    {
        // Read once so the title, points and markers of this pass all belong to one game even if a
        // chip is pressed during the await.
        var game = _game;
        if (game is null) return;
        // Oldest first, so that index order in Draw is time order from left to right.
        var points = _all.Where(p => p.Game == game).OrderBy(p => p.When).TakeLast(60).ToList();

        // Drawn on the chart, and used to say what the settings change did to it.
        var markers = (await GameSettingsChangesAsync(game))
            .Concat(_demoMarkers.Where(m => m.Label.EndsWith(game, StringComparison.Ordinal))
                .Select(m => m with { Label = "Game settings matched it" }))
            .ToList();
        // A chip pressed during the await started a newer pass, which draws instead.
        if (game != _game) return;

        var trend = FpsTrend.Of(points, markers);
        Title = game;
        Stats = $"{trend.Average:0} FPS on average · best session {trend.Best:0} · lowest dip {trend.LowestDip:0} · {trend.Sessions} {(trend.Sessions == 1 ? "session" : "sessions")}";
        Summary = trend.Summary;
        SinceChange = trend.SinceChange;
        Draw(points, markers);
        // Dots and Markers are observable collections and announce their own changes, so only the
        // replaced values are raised.
        foreach (var p in new[] { nameof(Title), nameof(Stats), nameof(Summary), nameof(SinceChange), nameof(HasSinceChange), nameof(AvgLine), nameof(LowLine), nameof(TopLabel), nameof(BottomLabel), nameof(FirstDate), nameof(LastDate) })
            Raise(p);
    }

    /// <summary>When a game's Game settings changed, so the chart shows what moved.</summary>
    private async Task<IReadOnlyList<FpsMarker>> GameSettingsChangesAsync(string game)
    {
        // A store that can't be read leaves the chart without markers; any other exception still
        // propagates.
        try
        {
            var changes = await _services.Store.ListAsync();
            // Only changes still in effect whose title names this game count; the label uses the
            // level stored in the record's Previous values when it parses as a RobloxBoostLevel,
            // and a generic label otherwise.
            var settings = changes
                .Where(p => p.Action == "game-settings" && p.UndoneAt is null && p.Title == game + " settings")
                .Select(p => new FpsMarker(p.CreatedAt,
                    Enum.TryParse<Drarimex.Core.Games.RobloxBoostLevel>(p.Previous.GetValueOrDefault("level"), out var level)
                        ? "Game settings: " + Drarimex.Core.Games.RobloxBoost.NameOf(level) : "Game settings matched it"));
            // Roblox's extra-boost changes are added only on Roblox's chart, with their title
            // prefix shortened.
            IEnumerable<FpsMarker> boost = game != "Roblox" ? [] : changes.Where(p => p.Action == "roblox-boost" && p.UndoneAt is null)
                .Select(p => new FpsMarker(p.CreatedAt, p.Title.Replace("Roblox extra boost: ", "Extra boost: ")));
            return settings.Concat(boost).OrderBy(m => m.When).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
    }

    private void Draw(List<FpsPoint> points, List<FpsMarker> markers)
    {
        Dots.Clear(); Markers.Clear();
        if (points.Count == 0) { AvgLine = []; LowLine = []; return; }

        // The top of the range has to reach the average line's highest point e.g. the dot's, or
        // it gets cut off and looks lower than it was; the bottom has to sit a little under the
        // lowest dip. Rounded to tens for the two labels at either end.
        double top = Math.Ceiling(points.Max(p => p.AvgFps) * 1.08 / 10) * 10;
        // Math.Max keeps the bottom of the range at zero or above.
        double bottom = Math.Max(0, Math.Floor(points.Min(p => p.LowFps) * 0.9 / 10) * 10);

        // A single session sits in the middle; otherwise sessions are spread evenly from 0 to
        // ChartWidth, e.g. three points at 0, 320 and 640.
        double X(int i) => points.Count == 1 ? ChartWidth / 2 : i * ChartWidth / (points.Count - 1);
        // Screen y grows downward, so a higher frame rate gives a smaller y; Math.Max(1, …) avoids
        // dividing by zero when top equals bottom, as when every value is 0.
        double Y(double fps) => ChartHeight - (fps - bottom) / Math.Max(1, top - bottom) * ChartHeight;

        // Up means faster, and the line joins each session to the next.
        AvgLine = new([.. points.Select((p, i) => new Point(X(i), Y(p.AvgFps)))]);
        LowLine = new([.. points.Select((p, i) => new Point(X(i), Y(p.LowFps)))]);
        // Frozen collections become read-only.
        AvgLine.Freeze(); LowLine.Freeze();

        for (var i = 0; i < points.Count; i++)
        {
            var p = points[i];
            // Left and Top are the chart point moved 3.5 up and left, giving the view a corner to
            // place the dot from.
            Dots.Add(new(X(i) - 3.5, Y(p.AvgFps) - 3.5,
                $"{p.When.LocalDateTime:d MMM} · {p.AvgFps:0} FPS, dipped to {p.LowFps:0} · {Format.Duration(TimeSpan.FromMinutes(p.Minutes))}"));
        }

        // A marker goes between the two sessions it falls between.
        foreach (var marker in markers)
        {
            // The first session on or after the change; -1 (after every session) and 0 (before the
            // first) leave nothing on both sides, so such markers are skipped.
            var next = points.FindIndex(p => p.When >= marker.When);
            if (next <= 0) continue;
            // Example: with points at 0, 320 and 640 and a change between the second and third
            // sessions, next is 2 and the marker sits at 480.
            Markers.Add(new((X(next - 1) + X(next)) / 2, $"{marker.Label} · {marker.When.LocalDateTime:d MMM}"));
        }

        TopLabel = $"{top:0} FPS";
        BottomLabel = $"{bottom:0} FPS";
        FirstDate = points[0].When.LocalDateTime.ToString("d MMM");
        LastDate = points[^1].When.LocalDateTime.ToString("d MMM");
    }
}

/// <summary>
/// One game's button in the chip row; FpsHistoryViewModel keeps IsSelected in step and passes the
/// callback that SelectCommand runs.
/// </summary>
public sealed class FpsGameChip : ObservableObject
{
    private readonly string _name;
    private bool _selected;
    public FpsGameChip(string name, bool selected, Action select)
    {
        _name = name; _selected = selected;
        SelectCommand = new RelayCommand(_ => select());
    }
    public string Name => _name;
    public bool IsSelected { get => _selected; set => Set(ref _selected, value); }
    public System.Windows.Input.ICommand SelectCommand { get; }
    public string SelectName => "FPS history for " + _name;
}

public sealed record FpsChartDot(double Left, double Top, string Tip);
public sealed record FpsChartMarker(double Left, string Label);
