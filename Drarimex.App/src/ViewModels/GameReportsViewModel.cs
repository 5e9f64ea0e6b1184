/*
 * Backs the game reports screen: up to twenty recent session reports, a live line for the game
 * being recorded now, frame-rate measurement on and off, and the overlay switch and corner.
 * Overlay values are read from the settings on every get and written back through Save, so this
 * screen and Settings always show the same state. Each service change queues Refresh on the UI
 * dispatcher, which rebuilds the list, drops any message left by the last on/off and raises every
 * derived property. PreviewOverlay is assigned from outside and is called whenever the overlay is
 * enabled or its corner moves.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using Drarimex.App.Platform;
using Drarimex.Core.Restore;
using Drarimex.Core.Sensors;

namespace Drarimex.App.ViewModels;

/// <summary>The Game reports page: recent session reports, the game being recorded now, frame-rate measurement and the overlay corner.</summary>
public sealed class GameReportsViewModel : ObservableObject
{
    private readonly GameSessionService _service;
    private readonly SettingsViewModel _settings;
    private string? _fpsMessage;

    public GameReportsViewModel(GameSessionService service, SettingsViewModel settings)
    {
        _service = service;
        _settings = settings;
        CornerCommand = new RelayCommand(p =>
        {
            // A parameter that is not a string falls back to "TopLeft".
            _settings.Save(_settings.Current with { OverlayCorner = p as string ?? "TopLeft" });
            RaiseCorners();
            PreviewOverlay?.Invoke(); // enabled: show the badge in the new corner now, not at the next launch
        });
        // Pressed from Settings while these rows are on screen: say so here, so they agree.
        service.Changed += _ => Application.Current?.Dispatcher.BeginInvoke(Refresh);
        TurnOnCommand = new RelayCommand(_ => Change(on: true));
        TurnOffCommand = new RelayCommand(_ => Change(on: false));
        Refresh();
    }

    /// <summary>Enabling it from here shows the badge right away, and moving the corner moves it.</summary>
    public Action? PreviewOverlay { get; set; }

    public ObservableCollection<GameReportItem> Sessions { get; } = [];

    // All of these read the one setting: turning it on in Settings is the same setting.
    public bool OverlayOn { get => _settings.Current.FpsOverlay; set { _settings.Save(_settings.Current with { FpsOverlay = value }); Raise(nameof(OverlayOn)); Raise(nameof(OverlayText)); if (value) PreviewOverlay?.Invoke(); } }
    public string OverlayText => OverlayOn
        ? "On. While you play, a small badge in the corner shows your frame rate and the graphics card's temperature. It can't be clicked, so it never gets in the way."
        : "Off. Turn it on to see your frame rate and graphics card temperature in a corner of the screen while you play.";
    public bool IsTopLeft => _settings.Current.OverlayCorner == "TopLeft";
    public bool IsTopRight => _settings.Current.OverlayCorner == "TopRight";
    public ICommand CornerCommand { get; }
    private void RaiseCorners() { Raise(nameof(IsTopLeft)); Raise(nameof(IsTopRight)); Raise(nameof(IsBottomLeft)); Raise(nameof(IsBottomRight)); }
    public bool IsBottomLeft => _settings.Current.OverlayCorner == "BottomLeft";
    public bool IsBottomRight => _settings.Current.OverlayCorner == "BottomRight";

    public RelayCommand TurnOnCommand { get; }
    public RelayCommand TurnOffCommand { get; }

    private FpsAccess Access => _service.Fps.Status;
    /// <summary>
    /// A message from the last Change overrides the status text until the next Refresh clears it.
    /// </summary>
    public string FpsStatus => _fpsMessage ?? Access switch
    {
        FpsAccess.Ready => "On. Each report shows the frame rate you actually got, how low it dipped, and any stutters.",
        FpsAccess.SignOutNeeded => "Almost there: sign out of Windows and back in (or restart) once, and measuring starts with your next game.",
        FpsAccess.Missing => "The frame-rate tool isn't included in this copy of Drarimex. Install the latest version to use it.",
        _ => "See the frame rate you actually got in each game, how low it dipped and whether it stuttered. Turning it on shows one Windows administrator prompt, then you sign out and back in once.",
    };
    /// <summary>
    /// Missing matches neither condition, so both buttons are off when the tool is absent.
    /// </summary>
    public bool CanTurnOn => Access == FpsAccess.Off;
    public bool CanTurnOff => Access is FpsAccess.SignOutNeeded or FpsAccess.Ready;

    private void Change(bool on)
    {
        var result = on ? _service.Fps.TurnOn() : _service.Fps.TurnOff();
        // A non-null result from the service is shown as it is; a null result after turning on
        // falls back to the status text, and after turning off shows the fixed message.
        _fpsMessage = result ?? (on ? null : "Off. Your Windows account no longer has frame-rate rights; that takes effect at your next sign-in.");
        Raise(nameof(FpsStatus)); Raise(nameof(CanTurnOn)); Raise(nameof(CanTurnOff));
    }

    public bool HasSessions => Sessions.Count > 0;

    /// <summary>The game being recorded right now, shown above the reports so nobody waits for them.</summary>
    public string Now
    {
        get
        {
            var game = _service.Playing;
            // When nothing is playing and reports already exist this is empty, which is what lets
            // HasNow hide the line.
            return game is null
                ? (Sessions.Count == 0 ? "Play a game for more than two minutes and its report appears here." : "")
                : $"Recording {game} now, since {_service.Since:HH:mm}{LiveFps}. The report appears here when it closes.";
        }
    }
    public bool HasNow => Now.Length > 0;

    /// <summary>"72 FPS so far" once a measured game has had a moment to draw frames; otherwise why not.</summary>
    private string LiveFps
    {
        get
        {
            // Example: "Recording Roblox now, since 20:15 · 72 FPS so far."; without live frames
            // the NoFpsReason text follows ". " with its own trailing periods trimmed, so the
            // sentence's closing period isn't doubled.
            if (_service.LiveFrames is { } frames)
                return $" · {frames.AvgFps:0} FPS so far";
            var problem = _service.NoFpsReason;
            return problem is null ? "" : ". " + problem.TrimEnd('.');
        }
    }

    public void Refresh()
    {
        Sessions.Clear(); // several measured games mean several sessions a day
        // The first twenty entries of History, in the order the service keeps them.
        foreach (var session in _service.History.Take(20))
            Sessions.Add(new(session));
        _fpsMessage = null;
        Raise(nameof(HasSessions)); Raise(nameof(Now)); Raise(nameof(HasNow)); Raise(nameof(FpsStatus)); Raise(nameof(CanTurnOn)); Raise(nameof(CanTurnOff));
    }
}
