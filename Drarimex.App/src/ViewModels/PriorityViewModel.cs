/*
 * Mirrors the work mode controller's current priority question as a list of tickable apps and
 * sends the user's answer back. Controller change events are queued onto the UI dispatcher, where
 * Refresh rebuilds the app list only when the question differs and raises Asked only when its key
 * is new. Choices capture the question shown at click time and run on the thread pool so the
 * controller's work stays off the UI thread.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Drarimex.Core.WorkModes;

namespace Drarimex.App.ViewModels;

// Asks which of the open apps should go first, or which of them should share priority.
public sealed class PriorityViewModel : ObservableObject
{
    private readonly WorkModeController _controller;
    private PriorityQuestion? _question;

    public ObservableCollection<PriorityAppItem> Apps { get; } = new();

    public PriorityViewModel(WorkModeController controller)
    {
        _controller = controller;
        _controller.Changed += () =>
        {
            // The handler can fire on any thread, so Refresh is queued on the UI dispatcher; with
            // no current application nothing runs.
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(Refresh);
        };

        // Sharing needs at least two ticked apps. All apps start ticked, and ticking re-queries
        // this check.
        ShareCommand = new RelayCommand(_ => Share(), _ => Apps.Count(b => b.Share) >= 2);
        AskAgainCommand = new RelayCommand(AskAgain);
        Refresh();
    }

    public bool IsAsking => _question is not null;

    public string Title => _question?.Title ?? "";

    public string Text => _question?.Text ?? "";

    public string ShareText => Apps.Count == 2 ? "SHARE BETWEEN THEM" : "SHARE BETWEEN THE TICKED ONES";

    public ICommand ShareCommand { get; }

    public ICommand AskAgainCommand { get; }

    public event Action<PriorityQuestion>? Asked;

    public bool HasChoice => !IsAsking && _controller.Contenders.Count > 1;

    public string ChoiceText
    {
        get
        {
            var session = _controller.Session;
            if (session is null || !HasChoice) return "";
            // With one or no sharing apps, the triggering app is reported as going first.
            if (session.Sharing.Count <= 1)
                return $"{string.Join(", ", _controller.Contenders)} are open. {session.Trigger} goes first.";
            return $"{string.Join(", ", _controller.Contenders)} are open. {string.Join(" and ", session.Sharing)} share priority.";
        }
    }

    private void Refresh()
    {
        var question = _controller.Question;
        if (question != _question)
        {
            // A question that changes but keeps its key rebuilds the items without raising Asked
            // again.
            var isNew = question is not null && question.Key != _question?.Key;
            _question = question;
            Apps.Clear();
            foreach (var app in question?.Apps ?? Array.Empty<string>())
                Apps.Add(new PriorityAppItem(app, First));
            // Raised after Apps is rebuilt, so listeners see the new items.
            if (isNew) Asked?.Invoke(question!);
        }

        // These are raised on every refresh, even when the question hasn't changed.
        foreach (var property in new[] { nameof(IsAsking), nameof(Title), nameof(Text), nameof(ShareText), nameof(HasChoice), nameof(ChoiceText) })
            Raise(property);
    }

    private void First(string name)
    {
        var q = _question;
        if (q is null) return;
        // The question's full app list is sent with just the chosen name as the winner.
        Task.Run(() => _controller.Choose(q.Apps, [name]));
    }

    private void Share()
    {
        var q = _question;
        if (q is null) return;
        var picked = Apps.Where(a => a.Share).Select(a => a.Name).ToList();
        Task.Run(() => _controller.Choose(q.Apps, picked));
    }

    private void AskAgain(object? _) => Task.Run(() => _controller.AskAgain());
}

// One app in the priority question.
public sealed class PriorityAppItem : ObservableObject
{
    /// <summary>
    /// Starts ticked, so sharing between all apps is the default.
    /// </summary>
    private bool _share = true;

    public PriorityAppItem(string name, Action<string> first)
    {
        Name = name;
        FirstCommand = new RelayCommand(() => first(Name));
    }

    public string Name { get; }

    public string FirstText => Name.ToUpperInvariant() + " FIRST";

    public string FirstName => Name + " first";

    public string ShareName => "Share with " + Name;

    public ICommand FirstCommand { get; }

    public bool Share
    {
        get => _share;
        set
        {
            Set(ref _share, value);
            // Makes WPF re-evaluate ShareCommand's can-execute, which counts the ticked apps.
            CommandManager.InvalidateRequerySuggested();
        }
    }
}
