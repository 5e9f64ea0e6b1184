/*
 * Runs the boost session. Each Tick takes a snapshot of the running processes, ranks what could
 * justify a mode through Candidates and Pick, then starts, updates or ends a WorkModeSession.
 * Every priority, efficiency-mode and power-plan change is recorded on the session together with
 * its original value. The session is saved through WorkModeStore so that End, or Recover after an
 * abrupt exit, can put each change back. Choose, AskAgain, Focus and Release change settings or
 * the focus and then re-apply the last snapshot, all under one lock, and Changed is raised after
 * that lock is released.
 */
namespace Drarimex.Core.WorkModes;

using Drarimex.Core.Hardware;

public sealed class WorkModeController
{
    private readonly IWorkModeSystem _system;
    private readonly WorkModeStore _store;
    private WorkModeSession? _session;
    /// <summary>
    /// Guards the session, the question, the contenders, the last-snapshot fields and the
    /// remembered full-screen exes.
    /// </summary>
    private readonly object _gate = new();
    private IReadOnlyList<string> _contenders = Array.Empty<string>();
    /// <summary>
    /// Last snapshot seen by Tick, kept so Choose and AskAgain can re-run Tick at once instead of
    /// waiting for the next poll.
    /// </summary>
    private IReadOnlyList<RunningProcess> _lastRunning = Array.Empty<RunningProcess>();
    private int? _lastFullScreen;
    private DateTimeOffset _lastTick;
    /// <summary>
    /// Exe names seen full screen in the foreground, matched case-insensitively. A game keeps the
    /// mode after it leaves full screen or the foreground, until none of its processes are running.
    /// </summary>
    private readonly HashSet<string> _fullScreenGames = new(StringComparer.OrdinalIgnoreCase);

    public WorkModeController(IWorkModeSystem system, WorkModeStore store)
    {
        _system = system;
        _store = store;
        // Loaded once here; later changes go through UpdateSettings, which also persists them.
        Settings = store.LoadSettings();
    }

    public WorkModeSettings Settings { get; private set; }
    public IReadOnlyList<WorkModeHistoryEntry> History => _store.LoadHistory();
    public WorkModeSession? Session { get { lock (_gate) { return _session; } } }
    public PriorityQuestion? Question { get { lock (_gate) { return _question; } } }
    public IReadOnlyList<string> Contenders { get { lock (_gate) { return _contenders; } } }
    private PriorityQuestion? _question;
    /// <summary>The last Tick's snapshot, read as one under the lock Tick writes it in.</summary>
    private (IReadOnlyList<RunningProcess> Running, DateTimeOffset At, int? FullScreen) Last
    { get { lock (_gate) { return (_lastRunning, _lastTick, _lastFullScreen); } } }

    /// <summary>The user's answer to the current question: remember which app takes the lead.</summary>
    public void Choose(IReadOnlyList<string> apps, IReadOnlyList<string> first)
    {
        var key = PriorityQuestion.KeyFor(apps);
        // Copies the map so the current Settings record is not mutated; an existing entry for the
        // same key is overwritten.
        var choices = new Dictionary<string, List<string>>(Settings.PriorityChoices) { [key] = first.ToList() };
        UpdateSettings(Settings with { PriorityChoices = choices });
        // Re-runs Tick on the last snapshot so the choice takes effect now; before any Tick,
        // _lastTick is default and the current time is used instead.
        var last = Last;
        Tick(last.Running, last.At == default ? DateTimeOffset.Now : last.At, last.FullScreen);
    }

    /// <summary>Forget the remembered answer so the conflict is asked again next time.</summary>
    public void AskAgain()
    {
        // With fewer than two contenders there is no conflict and no stored key to forget.
        if (Contenders.Count < 2)
            return;

        var choices = new Dictionary<string, List<string>>(Settings.PriorityChoices);
        choices.Remove(PriorityQuestion.KeyFor(Contenders));
        UpdateSettings(Settings with { PriorityChoices = choices });
        // With the key removed, Pick finds no remembered choice and reports asked as false, so
        // this Tick puts a new question up.
        var last = Last;
        Tick(last.Running, last.At == default ? DateTimeOffset.Now : last.At, last.FullScreen);
    }

    /// <summary>The strongest of <see cref="Candidates"/>, or null when nothing running justifies a mode.</summary>
    public static (string Trigger, IReadOnlyList<RunningProcess> App, WorkModeKind Kind)? FindTrigger(
        WorkModeSettings s, IReadOnlyList<RunningProcess> running, int? fullScreenPid = null) =>
        Candidates(s, running, fullScreenPid).FirstOrDefault() is { Trigger: not null } top ? top : null;

    /// <summary>
    /// Everything that could justify the mode right now: known creative apps first, then known games,
    /// and only when no game is known, a full-screen window of its own.
    /// </summary>
    public static IEnumerable<(string Trigger, IReadOnlyList<RunningProcess> App, WorkModeKind Kind)> Candidates(
        WorkModeSettings s, IReadOnlyList<RunningProcess> running, int? fullScreenPid = null)
    {
        if (s.Creative)
        {
            // Grouping by catalogue entry makes several processes of one app a single candidate;
            // exes the catalogue doesn't know group under null and are dropped.
            foreach (var group in running.GroupBy(p => AppCatalog.ByExe(p.ExeName)).Where(g => g.Key is not null))
            {
                var creative = group.Key!;
                // Catalogue entries in the gaming category are left to the game pass below;
                // exclusions are matched by catalogue name.
                if (creative.Category != AppCategory.Gaming && !s.ExcludedApps.Contains(creative.Name))
                    yield return (creative.Name, group.ToList(), WorkModeKind.Creative);
            }
        }

        if (!s.Games)
            yield break;

        // Each distinct game name becomes one candidate carrying all its processes; the list is
        // kept for the full-screen check below.
        var games = running.Where(GameDetector.IsGame).ToList();
        foreach (var name in games.Select(GameDetector.NameOf).Distinct())
            yield return (name, games.Where(g => GameDetector.NameOf(g) == name).ToList(), WorkModeKind.Gaming);

        // Only when the catalogue knows none of them does a full-screen window of its own count.
        if (games.Count == 0)
        {
            // A null or stale fullScreenPid matches no process. The candidate takes every process
            // sharing the full-screen exe name.
            var full = running.FirstOrDefault(p => p.Pid == fullScreenPid);
            if (full is not null && GameDetector.IsFullScreenGame(full))
                yield return (GameDetector.NameOf(full), running.Where(p => p.ExeName.Equals(full.ExeName, StringComparison.OrdinalIgnoreCase)).ToList(), WorkModeKind.Gaming);
        }
    }

    /// <summary>
    /// The candidates to act on. With several, the remembered choice decides; without one the strongest
    /// leads and <paramref name="asked"/> comes back false so the conflict can be put to the user.
    /// </summary>
    public static (string Name, IReadOnlyList<RunningProcess> App, WorkModeKind Kind, List<WorkModeKind> Kinds, List<string> Sharing)? Pick(
        WorkModeSettings s, IReadOnlyList<RunningProcess> running, int? fullScreenPid,
        out IReadOnlyList<string> contenders, out bool asked)
    {
        var all = Candidates(s, running, fullScreenPid).ToList();
        // Contenders are listed only for a real conflict; with one or zero candidates the list is
        // empty.
        contenders = all.Count > 1 ? all.Select(c => c.Trigger).ToList() : new List<string>();
        // Starts true and turns false only when a conflict has no usable remembered answer.
        asked = true;
        if (all.Count == 0)
            return null;

        // Default is the first candidate in Candidates' order, so a creative app leads over a
        // game.
        var chosen = all.Take(1).ToList();
        if (all.Count > 1)
        {
            // Example: creative app C and game G are running. A saved choice [C, G] gives Name "C
            // + G", Kind Creative and Kinds [Creative, Gaming]. A saved choice naming neither
            // leaves picked empty, so C leads alone and asked turns false.
            var picked = s.PriorityChoices.TryGetValue(PriorityQuestion.KeyFor(contenders), out var pick)
                ? all.Where(c => pick.Contains(c.Trigger)).ToList()
                : null;

            if (picked is { Count: > 0 })
                chosen = picked;
            else
                asked = false;
        }

        // Sharing lists the triggers only when several share the lead; App merges all their
        // processes, and Kind comes from the first of them.
        var sharing = chosen.Count > 1 ? chosen.Select(c => c.Trigger).ToList() : new List<string>();
        return (chosen.Count > 1 ? string.Join(" + ", sharing) : chosen[0].Trigger,
                chosen.SelectMany(c => c.App).ToList(),
                chosen[0].Kind,
                chosen.Select(c => c.Kind).Distinct().ToList(),
                sharing);
    }

    /// <summary>Looks at what is running and starts, updates or ends the session accordingly.</summary>
    public void Tick(IReadOnlyList<RunningProcess> running, DateTimeOffset now, int? fullScreenPid = null)
    {
        var dirty = false;
        lock (_gate)
        {
            // A process seen full screen in the foreground is remembered for the rest of the session.
            var foreground = running.FirstOrDefault(p => p.Pid == fullScreenPid);
            if (foreground is not null && GameDetector.IsFullScreenGame(foreground))
                _fullScreenGames.Add(foreground.ExeName);

            // And forgotten the moment that process closes.
            _fullScreenGames.RemoveWhere(exe => running.All(p => !p.ExeName.Equals(exe, StringComparison.OrdinalIgnoreCase)));

            // When no full-screen pid was given or it has exited, falls back to the first running
            // process whose exe was seen full screen earlier; this can still be null.
            if (fullScreenPid is null || running.All(p => p.Pid != fullScreenPid))
                fullScreenPid = running.FirstOrDefault(p => _fullScreenGames.Contains(p.ExeName))?.Pid;

            _lastRunning = running;
            _lastFullScreen = fullScreenPid;
            _lastTick = now;

            var best = Pick(Settings, running, fullScreenPid, out var contenders, out var asked);

            // A question exists only while a conflict is unanswered; dirty is set when it or the
            // contender list changes, so listeners refresh.
            var question = asked ? null : new PriorityQuestion(PriorityQuestion.KeyFor(contenders), contenders);
            if (question != _question || !contenders.SequenceEqual(_contenders))
                dirty = true;

            _question = question;
            _contenders = contenders;

            if (best is null)
            {
                if (_session is not null) { End(now); dirty = true; }
            }
            else if (_session is null || _session.Kind != best.Value.Kind)
            {
                // A change of kind ends the old session before a fresh one starts: its changes are
                // restored and it is logged. The same kind keeps the session and updates it in
                // place below.
                if (_session is not null)
                    End(now);

                Start(best.Value.Name, best.Value.Kind, best.Value.App, running, now);
                // Start leaves the new session in _session; Kinds and Sharing are added afterwards
                // and saved again.
                _session = _session! with { Kinds = best.Value.Kinds, Sharing = best.Value.Sharing };
                _store.SaveSession(_session);
                dirty = true;
            }
            else
            {
                var app = best.Value.App;

                // A different trigger replaces the old one: the demotions made for it must be released.
                if (_session.Trigger != best.Value.Name || (_session.FocusPid is { } stale && app.All(p => p.Pid != stale)))
                {
                    // Also runs when the focused pid is no longer among the app's processes.
                    // Unfocus replaces _session with a copy whose focus and demotions are cleared,
                    // so the code below reads that copy.
                    Unfocus(_session);
                    dirty = true;
                }

                // FocusPid is taken from the current _session, which is null if Unfocus just ran.
                var updated = _session with
                {
                    Trigger = best.Value.Name,
                    Kind = best.Value.Kind,
                    Kinds = best.Value.Kinds,
                    Sharing = best.Value.Sharing,
                    AppProcesses = app.ToList(),
                    FocusPid = _session.FocusPid
                };

                // Compared before _session is replaced, so a new trigger or a different set or
                // order of pids marks the session dirty.
                dirty |= updated.Trigger != _session.Trigger
                         || !updated.AppProcesses.Select(p => p.Pid).SequenceEqual(_session.AppProcesses.Select(p => p.Pid));

                // Non-short-circuit | makes all three run on every tick. Unraise restores
                // processes that left the app, Raise boosts newly appeared ones, and Quiet lowers
                // newly started background apps.
                dirty |= Unraise(updated, app) | Raise(updated, app) | Quiet(updated, running);

                // While a focus is held, newly appeared processes of the app are demoted as well.
                if (updated.FocusPid is not null)
                    dirty |= Demote(updated, app);

                _session = updated;

                // Written to disk only when something changed.
                if (dirty) _store.SaveSession(updated);
            }
        }

        // Raised outside the lock so handlers don't run while _gate is held.
        if (dirty) Changed?.Invoke();
    }

    /// <summary>Give one app in the current choice the focus. Reversible through <see cref="Release"/>.</summary>
    public bool Focus(int pid)
    {
        lock (_gate)
        {
            var session = _session;
            if (session is null)
                return false;

            // Only processes of the current app can take the focus; any other pid returns false.
            var target = session.AppProcesses.FirstOrDefault(p => p.Pid == pid);
            if (target is null)
                return false;

            // An earlier focus is released first, restoring the processes it demoted.
            if (session.FocusPid is not null)
                Unfocus(session);

            // Boost the focus target to AboveNormal (Windows' "Best for foreground apps" level).
            // Not High because pushing a focused app to High preempts tasks that are doing real
            // competing work (build threads, ffmpeg) and starves them.
            session = _session;
            // Raised only from Normal and recorded in Raised, so End restores it like any other
            // raise.
            if (_system.GetPriority(target.Pid, target.ExeName) == ProcessPriority.Normal &&
                _system.SetPriority(target.Pid, target.ExeName, ProcessPriority.AboveNormal))
            {
                session!.Raised.Add(new PriorityChange(target.Pid, target.ExeName, ProcessPriority.Normal, ProcessPriority.AboveNormal));
            }

            session = session! with { FocusPid = pid };
            // With FocusPid set, Demote skips the target and lowers every other process of the
            // app.
            Demote(session, session.AppProcesses);
            _session = session;
            _store.SaveSession(session);
        }

        Changed?.Invoke();
        return true;
    }

    /// <summary>Return to the single-app boost. The trigger stays active.</summary>
    public void Release()
    {
        lock (_gate)
        {
            // Does nothing without a session or without a focus; the app's raises stay in place
            // either way.
            if (_session is not { FocusPid: not null })
                return;

            Unfocus(_session);
            // Unfocus stored its cleared copy in _session, and that copy is what gets saved.
            _store.SaveSession(_session);
        }

        Changed?.Invoke();
    }

    /// <summary>
    /// Push the other processes of the current choice down and put them in efficiency mode.
    /// Reversible: the originals are recorded on the session and put back by <see cref="Unfocus"/>.
    /// </summary>
    private bool Demote(WorkModeSession s, IReadOnlyList<RunningProcess> app)
    {
        var changed = false;
        // Processes already recorded are skipped, so repeated ticks neither record a process twice
        // nor overwrite its original priority.
        foreach (var p in app.Where(p => s.FocusPid is not { } f || p.Pid != f))
        {
            // Only Normal or AboveNormal is lowered, to BelowNormal, and the actual original goes
            // into From for restoring.
            if (s.Demoted.All(d => d.Pid != p.Pid) &&
                _system.GetPriority(p.Pid, p.ExeName) is { } priority &&
                priority is ProcessPriority.Normal or ProcessPriority.AboveNormal &&
                _system.SetPriority(p.Pid, p.ExeName, ProcessPriority.BelowNormal))
            {
                s.Demoted.Add(new PriorityChange(p.Pid, p.ExeName, priority, ProcessPriority.BelowNormal));
                changed = true;
            }

            // Efficiency mode is switched on only when it reads as off; a null reading leaves the
            // process alone.
            if (s.Throttled.All(t => t.Pid != p.Pid) &&
                _system.GetEfficiencyMode(p.Pid, p.ExeName) == false &&
                _system.SetEfficiencyMode(p.Pid, p.ExeName, true))
            {
                s.Throttled.Add(p);
                changed = true;
            }
        }

        return changed;
    }

    private void Unfocus(WorkModeSession s)
    {
        foreach (var d in s.Demoted)
        {
            // Only if it is still where we left it: something else may have changed it since.
            if (_system.GetPriority(d.Pid, d.ExeName) == d.To)
                _system.SetPriority(d.Pid, d.ExeName, d.From);
        }

        // Turned off unless it already reads false, so a null reading is also switched off.
        foreach (var t in s.Throttled)
        {
            var eco = _system.GetEfficiencyMode(t.Pid, t.ExeName);
            if (eco != false)
                _system.SetEfficiencyMode(t.Pid, t.ExeName, false);
        }

        // Replaces _session rather than the record passed in, so callers reread _session
        // afterwards.
        _session = s with { FocusPid = null, Demoted = [], Throttled = [] };
    }

    /// <summary>Trigger closed or user stopped the mode: undo, keep the history.</summary>
    public void Stop()
    {
        bool ended;
        lock (_gate)
        {
            ended = _session is not null;
            if (ended)
                End(DateTimeOffset.Now);
        }

        if (ended)
            Changed?.Invoke();
    }

    public event Action? Changed;

    /// <summary>
    /// A previous session found on disk: Drarimex exited abruptly while a mode was active, so the
    /// changes it applied to other processes are still in place. Put them back.
    /// Returns whether there was anything to recover.
    /// </summary>
    public bool Recover()
    {
        lock (_gate)
        {
            // A session on disk means the last run ended without End. Ending it now restores the
            // recorded changes, logs it and clears it from disk.
            var leftover = _store.LoadSession();
            if (leftover is null)
                return false;

            _session = leftover;
            End(DateTimeOffset.Now);
        }

        Changed?.Invoke();
        return true;
    }

    /// <summary>Stores the settings.</summary>
    public void UpdateSettings(WorkModeSettings settings)
    {
        lock (_gate)
        {
            // Later Start, Raise and Quiet calls read these settings; changes already recorded on
            // the session are still undone as usual.
            Settings = settings;
            _store.SaveSettings(settings);
        }

        Changed?.Invoke();
    }

    /// <summary>Whether the plan is Balanced or Power saver, matched by GUID and by name.</summary>
    public static bool IsSlowPlan((string Guid, string Name) plan) =>
        plan.Guid.Equals("381b4222-f694-41f0-9685-ff5bb260df2e", StringComparison.OrdinalIgnoreCase) ||
        plan.Guid.Equals("a1841308-3541-4fab-bc81-f71556f20b4a", StringComparison.OrdinalIgnoreCase) ||
        plan.Name.Equals("Balanced", StringComparison.OrdinalIgnoreCase) ||
        plan.Name.Equals("Power saver", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Builds the session and may switch to the faster power plan. It then raises the app and
    /// quiets background apps, saving before the switch and again at the end.
    /// </summary>
    private void Start(string name, WorkModeKind kind, IReadOnlyList<RunningProcess> app, IReadOnlyList<RunningProcess> running, DateTimeOffset now)
    {
        var session = new WorkModeSession { Trigger = name, Kind = kind, Since = now, AppProcesses = app.ToList() };

        // Switches only on mains power, from a slow plan, and only when a faster plan exists and
        // differs from the current one.
        if (Settings.PowerPlan && !_system.OnBattery &&
            _system.ActivePowerPlan() is { } current && IsSlowPlan(current) &&
            _system.FastPowerPlan() is { } fast &&
            !string.Equals(current.Guid, fast.Guid, StringComparison.OrdinalIgnoreCase))
        {
            session = session with { PreviousPlan = current.Guid, PreviousPlanName = current.Name, SetPlan = fast.Guid, SetPlanName = fast.Name };
            // Recorded before the switch, so an abrupt exit right after it still leaves enough on
            // disk for Recover to put the previous plan back.
            _store.SaveSession(session);
            // A failed switch clears the plan fields, so End won't restore a plan that was never
            // changed.
            if (!_system.SetPowerPlan(fast.Guid))
                session = session with { PreviousPlan = null, PreviousPlanName = null, SetPlan = null, SetPlanName = null };
        }

        Raise(session, app);
        Quiet(session, running);

        _session = session;
        _store.SaveSession(session);
    }

    private bool Raise(WorkModeSession s, IReadOnlyList<RunningProcess> app)
    {
        // With raising disabled nothing is touched and false comes back.
        if (!Settings.RaisePriority)
            return false;

        var changed = false;
        foreach (var p in app.Where(p => s.Raised.All(r => r.Pid != p.Pid)))
        {
            // Only Normal is raised, so processes at any other priority are left alone and need no
            // undoing.
            if (_system.GetPriority(p.Pid, p.ExeName) == ProcessPriority.Normal &&
                _system.SetPriority(p.Pid, p.ExeName, ProcessPriority.AboveNormal))
            {
                s.Raised.Add(new PriorityChange(p.Pid, p.ExeName, ProcessPriority.Normal, ProcessPriority.AboveNormal));
                changed = true;
            }
        }

        return changed;
    }

    private bool Unraise(WorkModeSession s, IReadOnlyList<RunningProcess> app)
    {
        // Raised processes whose pid is no longer in the app go back to From if they are still at
        // To. The record is dropped either way, and true means at least one was removed.
        var gone = s.Raised.Where(r => app.All(p => p.Pid != r.Pid)).ToList();
        foreach (var r in gone)
        {
            if (_system.GetPriority(r.Pid, r.ExeName) == r.To)
                _system.SetPriority(r.Pid, r.ExeName, r.From);

            s.Raised.Remove(r);
        }

        return gone.Count > 0;
    }

    private bool Quiet(WorkModeSession s, IReadOnlyList<RunningProcess> running)
    {
        if (!Settings.QuietBackground)
            return false;

        var changed = false;
        // Background apps are matched by exe name in BackgroundApps.Known; pids already lowered
        // are skipped.
        foreach (var p in running.Where(p => BackgroundApps.Known.ContainsKey(p.ExeName) && s.Lowered.All(l => l.Pid != p.Pid)))
        {
            if (_system.GetPriority(p.Pid, p.ExeName) == ProcessPriority.Normal &&
                _system.SetPriority(p.Pid, p.ExeName, ProcessPriority.BelowNormal))
            {
                s.Lowered.Add(new PriorityChange(p.Pid, p.ExeName, ProcessPriority.Normal, ProcessPriority.BelowNormal));
                changed = true;
            }
        }

        return changed;
    }

    private void End(DateTimeOffset now)
    {
        // Unfocus replaces _session, so the session is read after it.
        Unfocus(_session!);
        var session = _session!;

        // Only if it is still what we set: the session can run for hours and the user may have
        // changed the plan themselves in the meantime.
        if (session.PreviousPlan is { } previous)
        {
            var active = _system.ActivePowerPlan();
            // A null reading of the active plan never equals SetPlan, so the previous plan is then
            // left unrestored.
            if (string.Equals(active?.Guid, session.SetPlan, StringComparison.OrdinalIgnoreCase))
                _system.SetPowerPlan(previous);
        }

        // Raised and Lowered are restored the same way: back to From only if the priority still
        // equals To.
        foreach (var change in session.Raised.Concat(session.Lowered))
        {
            if (_system.GetPriority(change.Pid, change.ExeName) == change.To)
                _system.SetPriority(change.Pid, change.ExeName, change.From);
        }

        // The history entry is added before the saved session is cleared and _session reset.
        _store.AddHistory(new WorkModeHistoryEntry(session.Trigger, session.Since, now, session.Kind));
        _store.ClearSession();
        _session = null;
    }
}
