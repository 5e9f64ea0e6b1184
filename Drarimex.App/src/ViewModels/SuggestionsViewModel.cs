/*
 * Backs the feedback page. The feedback page puts each message in an outbox before trying to send
 * it, so a message that cannot be sent is kept for later.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Input;
using Drarimex.Core.Suggestions;

namespace Drarimex.App.ViewModels;

/// <summary>
/// The other direction: something not working, or an idea. Long enough to
/// be worth writing, short enough that nobody has to.
/// </summary>
public sealed class SuggestionsViewModel : ObservableObject
{
    /// <summary>
    /// Upper bound on Text; the setter cuts longer input to this length.
    /// </summary>
    public const int MaxLength = 4_000;

    readonly SuggestionOutbox _outbox;
    readonly ISuggestionSender _sender;
    bool _sending;

    public SuggestionsViewModel(SuggestionOutbox outbox, ISuggestionSender sender)
    {
        _outbox = outbox; _sender = sender;
        SendCommand = new AsyncCommand(SendAsync, () => CanSend);
        // The command parameter names a SuggestionKind; anything that doesn't parse, null
        // included, selects Suggestion.
        PickCommand = new RelayCommand(p => Kind = Enum.TryParse<SuggestionKind>(p as string, out var k) ? k : SuggestionKind.Suggestion);
        // Returns from the finished view to the form.
        AnotherCommand = new RelayCommand(() => Done = false);
    }

    SuggestionKind _kind;
    public SuggestionKind Kind
    {
        get => _kind;
        set { Set(ref _kind, value); Raise(nameof(IsSuggestion)); Raise(nameof(IsProblem)); Raise(nameof(IsOther)); Raise(nameof(Prompt)); }
    }
    public bool IsSuggestion => Kind == SuggestionKind.Suggestion;
    public bool IsProblem => Kind == SuggestionKind.Problem;
    public bool IsOther => Kind == SuggestionKind.Other;
    public string Prompt => Kind switch
    {
        SuggestionKind.Suggestion => "What would make Drarimex better for you?",
        SuggestionKind.Problem => "What happened, and what did you expect instead?",
        _ => "What's on your mind?",
    };

    string _text = "";
    public string Text
    {
        get => _text;
        // Truncates rather than rejects, so a paste longer than 4,000 characters keeps its first
        // 4,000. Requery is forced because SendCommand's CanSend depends on the text.
        set { Set(ref _text, value.Length > MaxLength ? value.Substring(0, MaxLength) : value); Raise(nameof(IsEmpty)); Raise(nameof(CanSend)); CommandManager.InvalidateRequerySuggested(); }
    }
    public bool IsEmpty => Text.Length == 0;

    string _contact = "";
    public string Contact { get => _contact; set => Set(ref _contact, value); }

    /// <summary>
    /// Needs at least three non-space characters, so "  ok " (2) is refused and " bug" (3) is
    /// accepted; it is also false while a send is running.
    /// </summary>
    public bool CanSend => !_sending && Text.Trim().Length >= 3;
    public bool Sending { get => _sending; private set { Set(ref _sending, value); Raise(nameof(CanSend)); Raise(nameof(SendLabel)); } }
    public string SendLabel => Sending ? "SENDING…" : "SEND";

    bool _done;
    public bool Done { get => _done; private set { Set(ref _done, value); Raise(nameof(Writing)); } }
    public bool Writing => !Done;
    string _doneText = "";
    public string DoneText { get => _doneText; private set => Set(ref _doneText, value); }

    public ICommand SendCommand { get; }
    public ICommand PickCommand { get; }
    public ICommand AnotherCommand { get; }

    async Task SendAsync()
    {
        // Built before Sending flips: the text is trimmed, a blank contact is sent as null and the
        // version is cut to three parts.
        var item = new Suggestion(
            Kind, Text.Trim(), string.IsNullOrWhiteSpace(Contact) ? null : Contact.Trim(),
            AppInfo.Version.ToString(3), DateTimeOffset.Now);
        Sending = true;
        try
        {
            // Queued before sending, so if the flush cannot deliver the item it stays in the
            // outbox; checking Pending afterwards tells the two outcomes apart.
            _outbox.Add(item);
            await _outbox.FlushAsync(_sender);
            DoneText = _outbox.Pending().Contains(item)
                ? "Saved. It will be sent on its own the next time Drarimex can."
                : "Sent. Every suggestion is read.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only an IO or access failure lands here; the text and contact are kept, so the user
            // can try again.
            DoneText = "Couldn't save it right now. Please try again in a moment.";
            Sending = false; Done = true; return;
        }
        Text = ""; Contact = ""; Sending = false; Done = true;
    }

    /// <summary>
    /// Tries again to send everything still queued, apart from the form.
    /// </summary>
    public Task FlushAsync() => _outbox.FlushAsync(_sender);
}
