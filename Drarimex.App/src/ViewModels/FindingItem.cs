/*
 * Lists diagnosed findings that can be acted on or undone. Each finding item dispatches on its fix
 * kind and keeps the restore point from an applied change, which decides whether the item counts as
 * done or can be undone.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Drarimex.App.Platform;
using Drarimex.App.Views;
using Drarimex.Core.Doctor;
using Drarimex.Core.Restore;

namespace Drarimex.App.ViewModels;

/// <summary>
/// One diagnosed finding. A reversible change is applied through the fix service, and the restore
/// point it returns is kept so the change can be undone.
/// </summary>
public sealed class FindingItem : ObservableObject
{
    private readonly AppServices _services;
    private readonly Action _changed;
    private readonly Action<string> _navigate;
    /// <summary>
    /// Non-null and not undone means the fix is in place. Null means nothing has been applied, or
    /// the change was undone.
    /// </summary>
    private RestorePoint? _restorePoint;
    private bool _isBusy;
    private string? _error;

    public FindingItem(Finding finding, string numeral, AppServices services, Action changed, Action<string> navigate)
    {
        _navigate = navigate;
        Finding = finding;
        Numeral = numeral;
        _services = services;
        _changed = changed;
        // Act and Undo are mutually exclusive by IsDone, and both are disabled while a call is
        // running.
        ActCommand = new AsyncCommand(ActAsync, () => !IsBusy && !IsDone);
        UndoCommand = new AsyncCommand(UndoAsync, () => !IsBusy && IsDone);
    }

    public Finding Finding { get; }
    public string Numeral { get; }
    public string Title => Finding.Title;
    public string Explanation => Finding.Explanation;
    /// <summary>
    /// Any impact other than Moderate or Major is shown as MINOR.
    /// </summary>
    public string ImpactText => Finding.Impact switch { Impact.Moderate => "MODERATE", Impact.Major => "MAJOR", _ => "MINOR" };
    public bool IsMajor => Finding.Impact == Impact.Major;
    public string ActionLabel => Finding.Fix.Label.ToUpperInvariant();
    public bool CanRefineNow => !IsDone && _services.Fixes.CanApply(Finding);

    public ICommand ActCommand { get; }
    public ICommand UndoCommand { get; }

    public bool IsBusy { get => _isBusy; private set => Set(ref _isBusy, value); }
    /// <summary>
    /// True only when a restore point exists and its UndoneAt is null.
    /// </summary>
    public bool IsDone => _restorePoint is { UndoneAt: null };
    public string DoneText => _restorePoint != null ? "Refined · " + _restorePoint.Change : "";

    public string? Error { get => _error; private set { Set(ref _error, value); Raise(nameof(HasError)); } }
    public bool HasError => Error != null;

    private async Task ActAsync()
    {
        Error = null;

        // Only Automatic changes anything and records a restore point. The other kinds open a guide,
        // a system page or another screen, or set an error.
        switch (Finding.Fix.Kind)
        {
            case FixKind.Automatic:
                await RefineAsync();
                break;
            case FixKind.Guide:
                if (Guides.For(Finding.Fix.Action) is { } guide)
                {
                    // Modal and owned by the main window, so it stays in front until it is closed.
                    var window = new GuideWindow(guide) { Owner = Application.Current.MainWindow };
                    ScreenTranslator.Watch(window);
                    window.ShowDialog();
                }
                else Error = "This fix is not available yet.";
                break;
            case FixKind.Open:
                if (Launcher.CanOpen(Finding))
                {
                    if (_services.IsDemo) Error = "Demo mode: this would open the right page or setting.";
                    else Launcher.Open(Finding);
                }
                else Error = "This fix is not available yet.";
                break;
            case FixKind.Review:
                // Hands the fix's action string to the owner, which decides what to show.
                _navigate(Finding.Fix.Action);
                break;
            default:
                Error = "This fix is not available yet.";
                break;
        }
    }

    public async Task RefineAsync()
    {
        // Public, so it repeats the guards itself: it does nothing if the fix cannot apply or is
        // already done.
        if (!_services.Fixes.CanApply(Finding) || IsDone) return;
        IsBusy = true;
        Error = null;
        try
        {
            // If ApplyAsync throws, _restorePoint keeps its old value, so IsDone does not change.
            _restorePoint = await _services.Fixes.ApplyAsync(Finding);
        }
        catch (Exception ex)
        {
            Error = "Not changed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
            // State is raised in finally, so the screen updates after a failure as well.
            RaiseState();
        }
    }

    private async Task UndoAsync()
    {
        if (_restorePoint == null) return;
        IsBusy = true;
        Error = null;
        try
        {
            await _services.Fixes.UndoAsync(_restorePoint);
            // Cleared only after a successful undo, so IsDone turns false and Act is available
            // again. If the undo fails, the point is kept so undo can be retried.
            _restorePoint = null;
        }
        catch (Exception ex)
        {
            Error = "Could not undo: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
            RaiseState();
        }
    }

    private void RaiseState()
    {
        Raise(nameof(IsDone));
        Raise(nameof(DoneText));
        Raise(nameof(CanRefineNow));
        // Lets the owning list recount after every apply or undo, whether it worked or not.
        _changed();
    }
}
