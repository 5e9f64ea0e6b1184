/*
 * Records game sessions from the process watcher's samples. Tick, on the watcher's thread, notices
 * a game starting (GameDetector), starts the frame-rate meter when measuring is allowed, and reads
 * the heat sensors on every tick while the game runs. Once the game's process is gone the readings
 * close into a GameSession; one that lasted long enough to report is saved to the session store
 * and the FPS history and handed on through Changed. Only Tick changes the recording, and the lock
 * guards what the window reads meanwhile. No real game is played in the demo, so there the stores
 * are seeded with a month of sample sessions.
 */
using System.ComponentModel;
using Drarimex.Core.Sensors;
using Drarimex.Core.WorkModes;

namespace Drarimex.App.Platform;

/// <summary>The game being played now, and the reports of the ones played before.</summary>
public sealed class GameSessionService : IDisposable
{
    /// <summary>Shorter than this is a launcher or a quick look, not a session to report.</summary>
    private static readonly TimeSpan Shortest = TimeSpan.FromMinutes(2);

    private readonly Func<IHeatSensors> _factory;
    private readonly GameSessionStore _store;
    private readonly object _lock = new();
    private IHeatSensors? _sensors;
    private GameSessionRecorder? _recorder;
    private IFpsMeter? _meter;
    private int _pid;

    public GameSessionService(Func<IHeatSensors> sensors, GameSessionStore store, IFpsAccess fps, bool demo, FpsHistoryStore fpsHistory)
    {
        _factory = sensors;
        _store = store;
        Fps = fps;
        FpsHistory = fpsHistory;
        if (demo && store.Load().Count == 0) Seed();
        History = store.Load();
    }

    public IFpsAccess Fps { get; }
    public FpsHistoryStore FpsHistory { get; }

    /// <summary>Finished sessions, newest first.</summary>
    public IReadOnlyList<GameSession> History { get; private set; }

    /// <summary>A session began or ended: the finished session when one was kept, otherwise null.</summary>
    public event Action<GameSession?>? Changed;

    /// <summary>The game being recorded, or null.</summary>
    public string? Playing { get { lock (_lock) return _recorder?.Game; } }

    public DateTimeOffset Since { get { lock (_lock) return _recorder?.Started ?? default; } }

    /// <summary>The latest heat reading while a game plays.</summary>
    public HeatReading? LastReading { get; private set; }

    /// <summary>The frames measured so far in the game being played.</summary>
    public FrameStats? LiveFrames { get { lock (_lock) return _meter?.Stats; } }

    public double? CurrentFps { get { lock (_lock) return _meter?.CurrentFps; } }

    /// <summary>Why the game being played has no frame rate, or null when it has one or none plays.</summary>
    public string? NoFpsReason
    {
        get
        {
            lock (_lock)
            {
                if (_recorder is null) return null;
                if (_meter is not null) return _meter.Problem;
                return Fps.Status switch
                {
                    FpsAccess.Off => "Frame-rate measurement is off. Turn it on in Game reports.",
                    FpsAccess.SignOutNeeded => "Sign out of Windows and back in once to measure the frame rate.",
                    FpsAccess.Missing => "The frame-rate tool isn't included in this copy of Drarimex.",
                    _ => "The frame-rate tool didn't start for this game.",
                };
            }
        }
    }

    /// <summary>One sample of the running processes, on the watcher's thread.</summary>
    public void Tick(IReadOnlyList<RunningProcess> running)
    {
        GameSession? kept = null;
        var changed = false;
        if (_recorder is { } ending && running.All(p => p.Pid != _pid))
        {
            ending.Frames = _meter?.Stats;
            var session = ending.Finish(DateTimeOffset.Now);
            IFpsMeter? meter;
            lock (_lock) { meter = _meter; _meter = null; _recorder = null; }
            LastReading = null;
            // Outside the lock: stopping the tool can take seconds, and the overlay reads meanwhile.
            meter?.Dispose();
            if (session.Length >= Shortest) Save(kept = session);
            changed = true;
        }
        if (_recorder is null && running.FirstOrDefault(GameDetector.IsGame) is { } game)
        {
            // Start hands out a meter only when measuring is ready.
            var meter = Fps.Start(game.Pid);
            lock (_lock) { _pid = game.Pid; _meter = meter; _recorder = new GameSessionRecorder(GameDetector.NameOf(game), DateTimeOffset.Now); }
            changed = true;
        }
        if (_recorder is { } playing)
        {
            try
            {
                _sensors ??= _factory();
                var reading = _sensors.Read();
                playing.Add(reading);
                LastReading = reading;
            }
            catch (Exception ex) when (ex is InvalidOperationException or Win32Exception
                                            or IOException or UnauthorizedAccessException)
            {
                // a vanished counter: the next tick reads again
            }
        }
        if (changed) Changed?.Invoke(kept);
    }

    /// <summary>A store that can't be written loses the file copy, not the report shown now.</summary>
    private void Save(GameSession session)
    {
        try
        {
            _store.Add(session);
            FpsHistory.Add([session]);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        History = [session, .. History];
    }

    /// <summary>
    /// A month of evenings in three games, enough for the reports and the FPS history chart.
    /// Fortnite, played last, runs faster after the demo's settings marker fifteen days ago.
    /// </summary>
    private void Seed()
    {
        var today = DateTimeOffset.Now.Date;
        List<GameSession> sessions = [];
        for (var n = 0; n < 24; n++)
        {
            var (game, gpu, thread, fps) = (n % 3) switch
            {
                0 => ("Roblox", 46.0, 58.0, 141.0),
                1 => ("Minecraft", 55.0, 92.0, 97.0),
                _ => ("Fortnite", 94.0, 71.0, 88.0),
            };
            var started = new DateTimeOffset(today.AddDays(n * 1.25 - 30).AddHours(19 + n % 4));
            if (game == "Fortnite" && started > today.AddDays(-15)) fps *= 1.16;
            fps += n % 5 * 2;
            var minutes = 25 + n % 6 * 11;
            sessions.Add(new GameSession
            {
                Game = game, Started = started, Ended = started.AddMinutes(minutes), Readings = minutes * 30,
                GpuUseAvg = gpu, GpuUsePeak = gpu + 4, GpuTempAvg = 64 + n % 4, GpuTempPeak = 71 + n % 9,
                GpuPowerAvg = 180, CpuUseAvg = 38, CpuUsePeak = 61, BusiestThreadAvg = thread, BusiestThreadPeak = thread + 6,
                GpuHotShare = n == 17 ? 0.14 : 0,
                Frames = new FrameStats(Math.Round(fps, 1), Math.Round(fps * 0.64, 1), n % 4, (int)(fps * minutes * 60), minutes * 60),
            });
        }
        // Oldest first, as they happened: the store keeps the newest at the front.
        foreach (var s in sessions) _store.Add(s);
        FpsHistory.Add(sessions);
    }

    public void Dispose()
    {
        IFpsMeter? meter;
        lock (_lock) { meter = _meter; _meter = null; }
        meter?.Dispose();
        (_sensors as IDisposable)?.Dispose();
    }
}
