/*
 * Each QuietItem wraps one QuietTweak and reads its on/off state live from the page's Quiet
 * service instead of storing it. Switching on applies the tweak and saves the restore record it
 * returns. Switching off undoes the newest record for this tweak that hasn't been undone yet, or
 * resets the tweak if there is no such record. Either way the item then clears or sets its note or
 * the page error, raises IsQuiet again and tells the page something changed.
 */
using Drarimex.App.Platform;
using Drarimex.Core.Quiet;
using Drarimex.Core.Restore;

namespace Drarimex.App.ViewModels;

/// <summary>One switch on the Quiet Windows page: what it is, whether it's on, and a note when it can't do its job.</summary>
public sealed class QuietItem : ObservableObject
{
    private readonly QuietTweak _tweak;
    private readonly QuietWindowsViewModel _page;
    private bool _busy;
    private string? _note;

    public QuietItem(QuietTweak tweak, QuietWindowsViewModel page)
    {
        _tweak = tweak;
        _page = page;
    }

    public string Title => _tweak.Title;
    public string Description => _tweak.Description;
    public string SwitchName => "Turn off " + _tweak.Title;

    public string? Note
    {
        get => _note;
        private set { Set(ref _note, value); Raise(nameof(HasNote)); }
    }

    public bool HasNote => Note is not null;

    public bool IsQuiet
    {
        get => _page.Services.Quiet.IsQuiet(_tweak);
        // The binding setter starts the change without awaiting it, and does nothing when the
        // switch already matches the live state.
        set { if (value != IsQuiet) _ = SetAsync(value); }
    }

    /// <summary>Re-read the setting (after switching back to this page or another one changed it).</summary>
    public void Refresh() => Raise(nameof(IsQuiet));

    internal async Task SetAsync(bool quiet)
    {
        // While one change is still running, further toggles are dropped; finally clears the flag,
        // so a failure can't lock the switch.
        if (_busy) return;
        _busy = true;
        try
        {
            var services = _page.Services;
            if (quiet)
            {
                // The saved record carries the "quiet-windows" action and this tweak's id in
                // Previous, which is how the off branch finds it later.
                var restore = services.Quiet.Apply(_tweak);
                await services.Store.SaveAsync(restore);
            }
            else
            {
                // Undo exactly what this page did before, restore point and all …
                var last = (await services.Store.ListAsync())
                    .Where(p => p is { Action: "quiet-windows", UndoneAt: null } &&
                                p.Previous.TryGetValue("id", out var id) && id == _tweak.Id)
                    .OrderByDescending(p => p.CreatedAt)
                    .FirstOrDefault();

                if (last is not null) await services.Fixes.UndoAsync(last);
                else services.Quiet.Reset(_tweak);   // … and if there isn't one any more, fall back to the remembered values
            }

            if (!services.IsDemo) WindowsUserRegistry.Announce();   // explorer and everything else apply registry changes when they're told to

            Note = null;
            _page.Error = null;
        }
        catch (UnauthorizedAccessException)
        {
            Note = _tweak.IfRefused ?? "Windows didn't allow this change.";
        }
        catch (Exception ex)
        {
            _page.Error = "Could not change " + Title + ": " + ex.Message;
        }
        finally { _busy = false; }
        // This runs after both success and failure, so the switch snaps back to whatever the
        // service now reports.
        Raise(nameof(IsQuiet));
        _page.Changed();
    }
}
