/*
 * Keeps a list of performance readings, treated as oldest first, and turns it into what the Proof
 * view binds to: per-metric items, before-and-after bar rows, a newest-first history, a headline
 * and the collapsed card wording. LoadAsync fetches the stored readings once, then RebuildAsync
 * refills every collection, recounts the changes made since the last reading and lists the changes
 * made between the first and latest reading. Most text properties are worked out each time they
 * are read, so every step that alters the readings, IsRunning or Progress raises their names by
 * hand. The first reading is always the baseline and the last is the latest.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using Drarimex.Core.Hardware;
using Drarimex.Core.Proof;
using Drarimex.Core.Restore;
using Drarimex.Core.Startup;

namespace Drarimex.App.ViewModels;

/// <summary>
/// The Proof view: it turns "nothing changed" into a number, and shows whether
/// the number moved once the work was done.
///
/// Each result gets one headline percentage, and where you started is drawn
/// right against where you ended.
/// </summary>
public sealed partial class ProofViewModel : ObservableObject
{
    private readonly AppServices _services;
    /// <summary>
    /// Called on each rebuild and before an automatic baseline; a null profile blocks that baseline
    /// and leaves the main app unknown.
    /// </summary>
    private readonly Func<HardwareProfile?> _profile;
    private bool _isRunning;
    private string? _error;
    /// <summary>
    /// The single load task; TakeBaselineIfNeededAsync awaits it so that a baseline is not taken
    /// before the earlier readings are in.
    /// </summary>
    private Task? _loading;
    /// <summary>
    /// Store entries made after the last reading and not undone; zero whenever there are no
    /// readings or the store cannot be read.
    /// </summary>
    private int _changesSinceLast;

    /// <summary>
    /// Index 0 is used as the baseline and ^1 as the latest by every label, comparison and history
    /// tag below.
    /// </summary>
    private IReadOnlyList<ProofReading> _readings = Array.Empty<ProofReading>();
    private string _progress = "";
    private string _headline = "";
    private string _changesText = "";

    public ObservableCollection<ProofCompareRow> Compare { get; } = new();
    public ObservableCollection<ProofMetricItem> Metrics { get; } = new();
    public ObservableCollection<ProofHistoryItem> History { get; } = new();

    public ProofViewModel(AppServices services, Func<HardwareProfile?> profile)
    {
        _services = services;
        _profile = profile;
        // The command is disabled while a reading runs; the IsRunning setter asks WPF to re-query,
        // so the button comes back when it ends.
        TakeCommand = new AsyncCommand(TakeAsync, () => !IsRunning);
        // Runs against the empty list so the view has its default headline and one item per metric
        // before LoadAsync finishes.
        Rebuild();
    }

    public ICommand TakeCommand { get; }

    /// <summary>
    /// The side by side comparison only means something when the PC has been
    /// measured twice.
    /// </summary>
    public bool HasCompare => Compare.Count > 0;

    /// <summary>
    /// With a single reading there is nothing to contrast, so only the bare word is shown.
    /// </summary>
    public string BeforeLabel =>
        _readings.Count > 1 ? $"BEFORE · {_readings[0].TakenAt:d MMM, HH:mm}" : "BEFORE";
    public string AfterLabel =>
        _readings.Count > 1 ? $"AFTER · {_readings[^1].TakenAt:d MMM, HH:mm}" : "AFTER";

    /// <summary>True when changes have been made since the last reading.</summary>
    public bool SuggestAnother => !IsRunning && _readings.Count > 0 && _changesSinceLast > 0;

    public string SuggestText => _changesSinceLast == 1
        ? "You made a change since your last reading. Take another to see the difference side by side."
        : $"You made {_changesSinceLast} changes since your last reading. Take another to see the difference side by side.";

    /// <summary>
    /// Called when the Proof view opens.
    ///
    /// If the PC has never been measured, take the first reading now.
    ///
    /// Only done while no game is running: a reading under load would be the game
    /// measuring itself, and this is meant to be the quiet baseline.
    /// </summary>
    public async Task TakeBaselineIfNeededAsync(bool gameRunning)
    {
        // Without this wait, opening the view during the load would see zero readings and take a
        // needless baseline.
        if (_loading != null)
            await _loading;

        // An existing reading, a running test, a running game or a missing hardware profile each
        // mean no automatic reading.
        if (_readings.Count > 0 || IsRunning || gameRunning || _profile() == null)
            return;

        await TakeAsync();
    }

    /// <summary>
    /// Count the changes made since the last reading.
    /// This is what makes the suggestion sensible: reading again is worth doing
    /// once something has changed, and not worth doing otherwise.
    /// </summary>
    public async Task CheckChangesAsync()
    {
        if (_readings.Count == 0)
        {
            _changesSinceLast = 0;
            RaiseSuggest();
            return;
        }

        // A point counts only if it was created after the latest reading and has not been undone;
        // three changes with one undone give 2 and the plural wording.
        var since = _readings[^1].TakenAt;
        try
        {
            // A failed store read sets the count to zero, which hides the suggestion rather than
            // showing an error.
            var points = await _services.Store.ListAsync();
            _changesSinceLast = points.Count(p => p.CreatedAt > since && p.UndoneAt == null);
        }
        catch (Exception) { _changesSinceLast = 0; }

        RaiseSuggest();
    }

    /// <summary>Take a reading now, unless one is already running.</summary>
    public Task TakeNowAsync() => IsRunning ? Task.CompletedTask : TakeAsync();

    private void RaiseSuggest()
    {
        Raise(nameof(SuggestAnother));
        Raise(nameof(SuggestText));
        Raise(nameof(CardText));
    }

    public bool IsRunning
    {
        get => _isRunning;
        // Also raises TakeLabel, which reads IsRunning, and makes WPF re-query TakeCommand's
        // can-execute.
        private set { Set(ref _isRunning, value); Raise(nameof(TakeLabel)); CommandManager.InvalidateRequerySuggested(); }
    }
    /// <summary>What the active test is doing right now, for the status line.</summary>
    public string Progress { get => _progress; private set => Set(ref _progress, value); }

    public string? Error { get => _error; private set { Set(ref _error, value); Raise(nameof(HasError)); } }
    public bool HasError => Error != null;

    public string Headline { get => _headline; private set => Set(ref _headline, value); }

    /// <summary>Changes made in Drarimex between the first and the latest reading. Empty when there were none or only one reading exists.</summary>
    public string ChangesText { get => _changesText; private set { Set(ref _changesText, value); Raise(nameof(HasChanges)); } }
    public bool HasChanges => ChangesText.Length > 0;

    public bool HasReadings => _readings.Count > 0;
    public bool HasHistory => _readings.Count > 1;

    /// <summary>The first button says what it will do, and changes once there is something to compare against.</summary>
    public string TakeLabel =>
        IsRunning ? "MEASURING…"
        : !HasReadings ? "TAKE A READING"
        : "TAKE ANOTHER READING";

    public string StatusText =>
        IsRunning ? Progress
        : !HasReadings ? "About a minute. Close heavy apps first for steady numbers."
        : $"Last reading {Format.Ago(_readings[^1].TakenAt)}.";

    // Single numbers from the latest reading, for the collapsed panel.
    public string StartupShort => Short("startup");
    public string MemoryShort => Short("memory");
    /// <summary>
    /// Uses the app render result when the latest reading has one, otherwise the processor render
    /// metric.
    /// </summary>
    public string RenderShort => Short(_readings.Count > 0 && _readings[^1]["app-render"] != null ? "app-render" : "cpu-render");

    /// <summary>
    /// What the collapsed card should say, in order of what the person came for:
    /// measuring, a suggestion to measure because changes were made, or nothing yet.
    /// </summary>
    public string CardText
    {
        get
        {
            // Checked first, so live progress wins over a pending suggestion.
            if (IsRunning)
                return (_readings.Count == 0
                    ? "Measuring where your PC starts, so you can see what changes later. "
                    : "Measuring again. ") + Progress;

            if (SuggestAnother)
                return SuggestText;

            return _readings.Count switch
            {
                0 => "No readings yet. Take one now and another after your changes, to see what they really did.",
                1 => $"Baseline taken {Format.Ago(_readings[0].TakenAt)}. Take another after your changes.",
                _ => Headline,
            };
        }
    }

    private string Short(string id)
    {
        // A dash stands for no readings or a metric the latest reading lacks; the " GB/s" suffix
        // is cut to keep the collapsed panel short.
        if (_readings.Count == 0 || _readings[^1][id] is not { } value) return "—";
        return ProofMetric.Get(id).FormatValue(value).Replace(" GB/s", "");
    }

    /// <summary>
    /// The ??= keeps the first task, so repeated calls share one load instead of reading twice.
    /// </summary>
    public Task LoadAsync() => _loading ??= LoadCoreAsync();

    private async Task LoadCoreAsync()
    {
        // A failed read keeps the current list, empty on first load, and still rebuilds so the
        // error shows alongside the defaults.
        try { _readings = await _services.Proof.ListAsync(); }
        catch (Exception ex) { Error = "Could not read earlier readings: " + ex.Message; }
        await RebuildAsync();
    }

    /// <summary>
    /// Raised each time the readings are rebuilt, after loading and after a reading.
    /// </summary>
    public event Action? ReadingTaken;

    private async Task RebuildAsync()
    {
        // Order matters: collections and Headline first, then the suggestion count, then the
        // event, so listeners see current state; ChangesText is filled last.
        Rebuild();
        await CheckChangesAsync();
        ReadingTaken?.Invoke();

        if (_readings.Count < 2) { ChangesText = ""; return; }

        var first = _readings[0].TakenAt;
        var last = _readings[^1].TakenAt;
        // Only points strictly between the first and latest reading and not undone, oldest first;
        // with readings at 10:00 and 18:00, a change at 12:00 is listed and one at 19:00 is not.
        // A failed store read lists no changes, as the guarded count in CheckChangesAsync does.
        List<string> changes;
        try
        {
            changes = (await _services.Store.ListAsync())
                .Where(p => p.CreatedAt > first && p.CreatedAt < last && p.UndoneAt == null)
                .OrderBy(p => p.CreatedAt)
                .Select(p => p.Change)
                .ToList();
        }
        catch (Exception) { changes = []; }

        ChangesText = changes.Count == 0
            ? ""
            : "Changes made in Drarimex since the first reading: " + string.Join(" · ", changes) + ".";
    }

    private void Rebuild()
    {
        Metrics.Clear();
        var first = _readings.FirstOrDefault();
        var latest = _readings.LastOrDefault();
        // A comparison needs two readings; with one or none the list is empty, so every metric
        // item gets a null change.
        var changes = first != null && latest != null && _readings.Count > 1
            ? ProofComparison.Compare(first, latest)
            : Array.Empty<ProofChange>();

        var mainApp = _profile()?.MainCreativeApp;

        foreach (var metric in ProofMetric.All)
        {
            var change = changes.FirstOrDefault(c => c.Metric.Id == metric.Id);
            // With no readings, latest is null here, so each item shows a dash and an empty change
            // text.
            Metrics.Add(new ProofMetricItem(metric, latest!, first!, change, mainApp));
        }

        // The comparison only means something once there are two readings.
        // Before that there is nothing to set against.
        Compare.Clear();
        if (first != null && latest != null && _readings.Count > 1)
            foreach (var change in changes)
                Compare.Add(new ProofCompareRow(change, latest));

        History.Clear();
        // Walked backwards so the newest reading comes first, and only index 0, the oldest, is
        // tagged as the baseline; three readings give items 2, 1, 0.
        for (var i = _readings.Count - 1; i >= 0; i--)
            History.Add(new ProofHistoryItem(_readings[i], isBaseline: i == 0));

        // With fewer than two readings both counts are zero, but the switch below matches on the
        // reading count before it looks at them.
        var better = changes.Count(c => c.Trend == ProofTrend.Better);
        var worse = changes.Count(c => c.Trend == ProofTrend.Worse);
        Headline = _readings.Count switch
        {
            0 => "No readings yet. Take one now, make your changes, then take another: the difference is the proof.",
            1 => "Baseline taken. Make your changes (the Doctor's fixes, Clean up, a restart), then take another reading.",
            _ when better == 0 && worse == 0 => "No real change since the first reading. Differences under 3% are normal from run to run.",
            _ => $"{Format.Count(better)} better{(worse > 0 ? ", " + Format.Count(worse).ToLowerInvariant() + " slower" : "")} since the first reading on {first!.TakenAt:d MMMM}.",
        };

        // Wording and layout both move with these.
        Raise(nameof(HasReadings));
        Raise(nameof(HasHistory));
        Raise(nameof(HasCompare));
        Raise(nameof(BeforeLabel));
        Raise(nameof(AfterLabel));
        Raise(nameof(TakeLabel));
        Raise(nameof(StatusText));
        Raise(nameof(StartupShort));
        Raise(nameof(MemoryShort));
        Raise(nameof(RenderShort));
        Raise(nameof(CardText));
    }

    private void ShowProgress(string status)
    {
        // The ellipsis is added here, and StatusText and CardText are raised, because both embed
        // Progress while a reading runs.
        Progress = status + "…";
        Raise(nameof(StatusText));
        Raise(nameof(CardText));
    }
}

/// <summary>
/// One result drawn as two bars: where it started against where it is now.
/// </summary>
public sealed class ProofCompareRow
{
    private readonly ProofChange _change;
    private readonly ProofReading _latest;

    public ProofCompareRow(ProofChange change, ProofReading latest)
    {
        _change = change;
        _latest = latest;
    }

    // Render is measured in the app the person actually uses.
    public string Name => _change.Metric.Id == "app-render" && _latest.Context.GetValueOrDefault("app") is { } app
        ? app + " render"
        : _change.Metric.Name;

    public string Hint => _change.Metric.HigherIsBetter ? "higher is better" : "lower is better";

    public string BeforeText => _change.Metric.FormatValue(_change.Before);
    public string AfterText => _change.Metric.FormatValue(_change.After);

    // Both bars share one scale, so the larger value fills its row.
    private double Max => Math.Max(Math.Max(_change.Before, _change.After), 1e-09);

    /// <summary>
    /// Star widths split each row between bar and rest; with Before 40 and After 20, Max is 40, so
    /// Before fills 1 with a 0.0001 rest and After splits 0.5 to 0.5. The floors keep both columns
    /// above zero, and the tiny floor in Max avoids dividing by zero when both values are 0.
    /// </summary>
    public GridLength BeforeBar => new(Math.Max(_change.Before / Max, 0.01), GridUnitType.Star);
    public GridLength BeforeRest => new(Math.Max(1 - _change.Before / Max, 0.0001), GridUnitType.Star);
    public GridLength AfterBar => new(Math.Max(_change.After / Max, 0.01), GridUnitType.Star);
    public GridLength AfterRest => new(Math.Max(1 - _change.After / Max, 0.0001), GridUnitType.Star);

    public bool IsBetter => _change.Trend == ProofTrend.Better;
    public bool IsWorse => _change.Trend == ProofTrend.Worse;

    public string ChangeText
    {
        get
        {
            if (_change.Trend == ProofTrend.Same) return "No real change";

            // The sign of PercentBetter picks the word below, so only its size is printed, rounded
            // to a whole percent; -12.4 becomes "12% slower".
            var percent = Math.Abs(_change.PercentBetter);
            // For Hz, apps or GB units, the signed raw difference is shown instead; going from 60
            // to 144 Hz prints "+" and the formatted 84.
            var metric = _change.Metric;

            // Rates and counts read better as the difference itself than as a percentage.
            if (metric.Unit is "Hz" or "apps" or "GB")
                return (_change.After > _change.Before ? "+" : "−") + metric.FormatValue(Math.Abs(_change.After - _change.Before));

            return metric.HigherIsBetter
                ? $"{percent:0}% {(_change.PercentBetter > 0 ? "faster" : "slower")}"
                : $"{percent:0}% {(_change.PercentBetter > 0 ? "quicker" : "slower")}";
        }
    }
}

/// <summary>
/// One result, against what it was at the first measurement.
///
/// The plain language name is shown, never the internal id: "cpu-render" should
/// never reach the screen.
/// </summary>
public sealed class ProofMetricItem
{
    private readonly ProofMetric _metric;
    /// <summary>
    /// Null when there are no readings; ChangeText then returns an empty string.
    /// </summary>
    private readonly ProofReading? _latest;
    private readonly ProofReading _first;
    private readonly ProofChange? _change;
    private readonly InstalledApp? _mainApp;

    public ProofMetricItem(ProofMetric metric, ProofReading latest, ProofReading first, ProofChange? change, InstalledApp? mainApp)
    {
        _metric = metric;
        _latest = latest;
        _first = first;
        _change = change;
        _mainApp = mainApp;
    }

    // Render is measured in the app the person actually uses.
    public string Name => _metric.Id == "app-render" && _latest?.Context.GetValueOrDefault("app") is { } app
        ? $"{app} render"
        : _metric.Name;

    public string Explanation => _metric.Id == "app-render" && _latest?.Context.GetValueOrDefault("app") is { } app
        ? $"A fixed scene rendered in {app} on the processor, with factory settings."
        : _metric.Explanation;

    /// <summary>
    /// Looked up by metric id; null when this reading lacks the metric, which ChangeText turns into
    /// MissingReason.
    /// </summary>
    public double? Value => _latest?[_metric.Id];
    public string ValueText => Value is { } v ? _metric.FormatValue(v) : "—";

    public string BaselineText => _change != null ? "First reading " + _metric.FormatValue(_change.Before) : "";

    public ProofTrend Trend => _change?.Trend ?? ProofTrend.Same;
    public bool IsBetter => _change != null && Trend == ProofTrend.Better;
    public bool IsWorse => _change != null && Trend == ProofTrend.Worse;

    public string ChangeText
    {
        get
        {
            if (_latest == null) return "";
            // A reading can be missing a piece without failing overall.
            if (Value == null) return MissingReason;
            // With one reading, first and latest are the same object and there is no change, so
            // the lone value is labelled Baseline. After this, startup readings whose bootAt
            // matches the first reading's are caught, since both timed the same Windows start.
            if (_change == null) return _first == _latest ? "Baseline" : "";

            // Both readings timed the same start of Windows, so there is nothing new to compare.
            if (_metric.Id == "startup" &&
                _first.Context.GetValueOrDefault("bootAt") is { } bootFirst &&
                bootFirst == _latest.Context.GetValueOrDefault("bootAt"))
                return "Same start as the first reading. Restart, then measure again.";

            var percent = Math.Abs(_change.PercentBetter);
            var word = _metric.HigherIsBetter
                ? (_change.PercentBetter > 0 ? "faster" : "slower")
                : (_change.PercentBetter > 0 ? "quicker" : "slower");

            return _change.Trend == ProofTrend.Same
                ? "No real change"
                : $"{percent:0}% {word}";
        }
    }

    /// <summary>Why a result is missing, said in a way a person can act on.</summary>
    private string MissingReason => _metric.Id switch
    {
        "startup" => "Windows had no timing for the last start. Restart once, then measure again.",
        "app-render" when _mainApp is { Category: not AppCategory.Gaming } && _mainApp.Name != "Blender"
            => $"{_mainApp.Name} cannot be run by another program for a timed test, so this uses Blender. Install Blender (free) to add it.",
        "app-render" => "Needs Blender (free), which can render a test scene on its own.",
        _ => "Not measured",
    };
}

public sealed class ProofHistoryItem
{
    private readonly ProofReading _reading;
    private readonly bool _isBaseline;

    public ProofHistoryItem(ProofReading reading, bool isBaseline)
    {
        _reading = reading;
        _isBaseline = isBaseline;
    }

    public string When => _reading.TakenAt.ToString("d MMMM yyyy · HH:mm");
    public string Tag => _isBaseline ? "BASELINE" : "";

    /// <summary>
    /// Only metrics present in the reading are listed; app render takes the app name from the
    /// reading's context, or "App" when it has none.
    /// </summary>
    public string Summary => string.Join("   ·   ",
        ProofMetric.All.Where(m => _reading[m.Id] is not null)
            .Select(m => $"{(m.Id == "app-render" ? _reading.Context.GetValueOrDefault("app", "App") + " render" : m.Name)} {m.FormatValue(_reading[m.Id]!.Value)}"));

    /// <summary>What to make of the numbers, using the same names as the rest of Drarimex.</summary>
    public string Context => string.Join("   ·   ",
        new[]
        {
            _reading.Context.GetValueOrDefault("memoryMts") is { } mt ? $"Memory at {mt} MT/s" : null,
            _reading.Context.GetValueOrDefault("displayHz") is { } hz ? $"Display at {hz} Hz" : null,
        }.Where(s => s != null));
}
