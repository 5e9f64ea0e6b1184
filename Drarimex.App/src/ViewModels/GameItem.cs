/*
 * Builds one expandable card per game profile: on construction it looks for the game's settings
 * file, reads it and asks the profile for a plan, which fills Settings with before and after rows.
 * For a RobloxProfile it also offers three BoostOption cards, and choosing one rereads the file
 * and plans again, adding the boost's own preview rows so the list shows everything Apply writes.
 * CheckRunning offers Apply only while there is work left and the game is closed. ApplyAsync does
 * the apply on a worker thread, saves the restore point it returns and records the game with the
 * current power in the auto set.
 */
using Drarimex.App.Platform;
using Drarimex.Core.Games;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace Drarimex.App.ViewModels;

/// <summary>One game, shown as an expander. It counts as found as soon as its settings file exists.</summary>
public sealed class GameItem : ObservableObject
{
    private readonly IGameProfile _game;
    private readonly AppServices _services;
    private readonly Action _reload;
    /// <summary>
    /// Set owned by the caller and shared by all items. IsExpanded writes into it and the
    /// constructor reads it, so a new GameItem for the same Id starts open or closed as before.
    /// </summary>
    private readonly ISet<string> _expandedIds;
    private GamePlan? _plan;
    private string? _message;
    private bool _canApply;
    /// <summary>
    /// Last running state CheckRunning acted on. Null means not yet checked, so the next check
    /// always sets Status and CanApply, and Plan resets it for that reason.
    /// </summary>
    private bool? _wasRunning;
    private bool _expanded;
    private readonly GamingPower _power;

    public GameItem(IGameProfile game, GamingPower power, AppServices services, Action reload, ISet<string> expandedIds)
    {
        _game = game;
        _services = services;
        _reload = reload;
        _power = power;
        _expandedIds = expandedIds;
        _expanded = expandedIds.Contains(game.Id);

        // CanApply is read on every requery, and its setter asks for a requery, so the button
        // follows it.
        ApplyCommand = new AsyncCommand(ApplyAsync, () => CanApply);
        ToggleCommand = new RelayCommand(_ => IsExpanded = !IsExpanded);

        if (game is RobloxProfile roblox)
        {
            // From here on _level is the level that Plan previews and ApplyAsync writes.
            _level = roblox.Level;
            Levels = new[]
            {
                new BoostOption(RobloxBoostLevel.Optimal, "Optimal", "The best looks this PC holds smoothly.", Choose),
                new BoostOption(RobloxBoostLevel.Balanced, "Balanced", "A step lighter, if Optimal still stutters.", Choose),
                new BoostOption(RobloxBoostLevel.MaxFps, "Max FPS", "The most frames. Looks plainest.", Choose),
            };
            Recommendation = RobloxBoost.Helps(power)
                ? "This PC is short on processor, graphics memory or memory for Roblox: if Optimal stutters in busy " +
                  "experiences, Balanced is the next step."
                : "This PC runs Roblox comfortably at Optimal. Balanced and Max FPS trade looks for even more frames.";
            var found = services.Games.Boost.LaunchersFound();
            if (found.Count > 0)
                Launchers = string.Join(" and ", found) + " found: its own Fast Flag list is changed too, as it copies " +
                    "that list over Roblox's at every start.";
        }

        // Load runs last because Plan reads _level and marks the selected card in Levels, and both
        // are set above.
        Load(power);
    }

    public string Name => _game.Name;
    public string Note => _game.Note;
    public string ApplyName => $"Apply {Name} settings";
    public string ToggleName => $"{(IsExpanded ? "Hide" : "Show")} {Name} settings";
    public bool HasSettings => Settings.Count > 0;

    public ObservableCollection<SettingRow> Settings { get; } = new();

    // Roblox offers three ways of drawing. Nothing is written until you apply one.
    public IReadOnlyList<BoostOption> Levels { get; } = Array.Empty<BoostOption>();
    public string Recommendation { get; } = "";
    public string Launchers { get; } = "";

    public string? Status { get => _status; private set => Set(ref _status, value); } private string _status = "";

    /// <summary>What happened when this game was applied.</summary>
    public string? Message { get => _message; private set { Set(ref _message, value); Raise(nameof(HasMessage)); } }
    public bool HasMessage => Message is not null;

    public bool IsFound { get; private set; }

    /// <summary>
    /// Both command types raise CanExecuteChanged only through CommandManager.RequerySuggested, so
    /// a change here must ask for a requery or the button keeps its old state.
    /// </summary>
    public bool CanApply { get => _canApply; private set { Set(ref _canApply, value); CommandManager.InvalidateRequerySuggested(); } }
    public ICommand ApplyCommand { get; }
    public ICommand ToggleCommand { get; }

    public bool IsExpanded
    {
        get => _expanded;
        set
        {
            // Set returns false when the value is unchanged, so the shared set and ToggleName are
            // touched only on a real toggle.
            if (!Set(ref _expanded, value)) return;
            if (value) _expandedIds.Add(_game.Id);
            else _expandedIds.Remove(_game.Id);
            Raise(nameof(ToggleName));
        }
    }

    /// <summary>Whether this is Roblox.</summary>
    private bool IsRoblox => _game is RobloxProfile;

    public bool HasLevels => Levels.Count > 0;
    public bool HasLaunchers => Launchers.Length > 0;

    /// <summary>Whether the level you have chosen differs from the one Roblox is set to now.</summary>
    private bool LevelChanges => IsRoblox && _level != _services.Games.Boost.Level;

    /// <summary>Whether the plan asks for anything at all, in the settings or in the level.</summary>
    private bool HasChanges => _plan is { HasChanges: true } || Settings.Any(s => s.Changes) || LevelChanges;

    /// <summary>
    /// With no file, _plan stays null, so CheckRunning and ApplyAsync do nothing and CanApply stays
    /// false.
    /// </summary>
    private void Load(GamingPower power)
    {
        var file = _game.FindFile(_services.Games.Places);
        IsFound = file is not null;
        if (file is null)
        {
            Status = $"Not found. Start {Name} once, so it creates its settings, then come back.";
            return;
        }
        try
        {
            // File path and text are kept so Choose can plan again and ApplyAsync can pass the
            // same text to Apply.
            _file = file;
            _content = GameSettingsService.Read(file);
            Plan();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException or System.Xml.XmlException)
        {
            Status = $"Could not read {Name}'s settings: {ex.Message}";
        }
    }

    private string _file = "";
    private string _content = "";

    /// <summary>
    /// A RobloxProfile plans with the chosen level, and any other profile plans only from the file,
    /// its text and the power. Settings is cleared and rebuilt on every call.
    /// </summary>
    private void Plan()
    {
        _plan = _game is RobloxProfile roblox
            ? roblox.PlanFor(_file, _content, _power, _level)
            : _game.Plan(_file, _content, _power);
        Settings.Clear();
        foreach (var s in _plan.Settings)
            Settings.Add(new SettingRow(s.Setting, s.Before, s.After, s.Why, s.Changes));
        if (IsRoblox)
            // What the level itself writes as well as the settings above, so the numbers match what Apply
            // will actually do.
            foreach (var flag in _services.Games.Boost.Preview(_level, _power))
                Settings.Add(new SettingRow(flag.Setting, flag.Before, flag.After, flag.Why, flag.Changes));
        // Exactly one card ends up selected, the one whose level matches _level.
        foreach (var option in Levels) option.IsSelected = option.Level == _level;
        Raise(nameof(HasSettings));
        // Forgetting the last state makes CheckRunning set Status and CanApply for the new plan
        // even if the game's running state has not changed.
        _wasRunning = null;
        CheckRunning();
    }

    private RobloxBoostLevel _level;

    /// <summary>The level you have chosen. Nothing is written until you apply it.</summary>
    private void Choose(RobloxBoostLevel level)
    {
        // Choosing the level already chosen does nothing, so the file is not reread.
        if (_level == level) return;
        _level = level;
        // Clearing _applied lets CheckRunning offer Apply again for a new level after an earlier
        // apply.
        _applied = false;
        Message = null;
        IsExpanded = true;
        try
        {
            // The file is read again because an apply may have changed it since the last read.
            _content = GameSettingsService.Read(_file);
            Plan();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException or System.Xml.XmlException)
        {
            Status = $"Could not read {Name}'s settings: {ex.Message}";
        }
    }

    /// <summary>Said once there is nothing left to do.</summary>
    private string Matched => IsRoblox
        ? $"{RobloxBoost.NameOf(_level)}: matched to this PC."
        : "Already matched to this PC.";

    /// <summary>Offers Apply only while the game is closed: a game saves its own settings when it closes,
    /// so an apply made while it runs would be undone by it.</summary>
    public void CheckRunning()
    {
        // Returns early with no plan, nothing to change, or after a successful apply. Only the
        // nothing-to-change case sets Matched, so after an apply the status ApplyAsync set stays.
        if (_plan is null || !HasChanges || _applied)
        {
            if (_plan is not null && !HasChanges && !_applied) { Status = Matched; CanApply = false; }
            return;
        }
        var running = _services.Games.IsRunning(_game);
        // Status and CanApply change only when the running state flips, for example from running
        // to closed.
        if (running == _wasRunning) return;
        _wasRunning = running;
        if (running)
        {
            Status = $"Close {Name} to apply: it saves its own settings when it closes and would undo these.";
            CanApply = false;
        }
        else
        {
            Status = IsRoblox
                ? $"{RobloxBoost.NameOf(_level)}: nothing changes until you apply."
                : "Ready. Nothing changes until you apply.";
            CanApply = true;
        }
    }

    private async Task ApplyAsync()
    {
        if (_plan is null) return;
        try
        {
            // The plan and level are taken into locals before the worker thread starts, so a
            // Choose during the apply cannot change what is written.
            var plan = _plan;
            // Non-Roblox games pass no level.
            var level = IsRoblox ? _level : (RobloxBoostLevel?)null;
            var restore = await Task.Run(() => _services.Games.Apply(_game, plan, _content, level, _power));
            // The restore point is saved only after Apply has returned without an exception.
            await _services.Store.SaveAsync(restore);
            // Records this game with the power it was matched to.
            _services.Games.SaveAuto(_services.Games.Auto.With(_game.Id, _power));
            _applied = true;
            CanApply = false;
            Message = IsRoblox && _level != RobloxBoostLevel.Optimal
                ? $"Applied. Start {Name} to see it; Drarimex keeps {RobloxBoost.NameOf(_level)} after Roblox updates. " +
                  "FPS history marks the change. To go back, use Tune-up › History › Undo changes."
                : $"Applied. Start {Name} to see it. To go back, use Tune-up › History › Undo changes.";
            Status = IsRoblox ? Matched : "Matched to this PC.";
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException or FormatException)
        {
            // On failure only Message changes. CanApply keeps its value, so Apply can be tried
            // again.
            Message = ex.Message;
        }
    }

    /// <summary>
    /// Set after a successful apply and cleared by Choose. While it is true, CheckRunning leaves
    /// Status and CanApply alone.
    /// </summary>
    private bool _applied;
}

/// <summary>One of Roblox's three ways of drawing, as a radio-style card.</summary>
public sealed class BoostOption(RobloxBoostLevel level, string name, string text, Action<RobloxBoostLevel> choose) : ObservableObject
{
    public RobloxBoostLevel Level => level;
    public string Name => name;
    public string Text => text;
    public string AutomationName => $"Roblox {name}";       // announced as "Roblox Optimal" etc.
    public bool IsSelected { get => _selected; set => Set(ref _selected, value); } private bool _selected;

    /// <summary>
    /// Calls the owning GameItem's Choose with this card's level. IsSelected is set by that item's
    /// Plan, not here.
    /// </summary>
    public ICommand ChooseCommand { get; } = new RelayCommand(_ => choose(level));
}
