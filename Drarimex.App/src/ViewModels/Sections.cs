/*
 * Models the entries of the navigation rail and each section's row of tabs. SectionPage keeps
 * exactly one tab selected. It starts on the first tab, and Select clears the old tab's flag
 * before setting the new one, then raises CurrentTab and CurrentPage. A tab's command doesn't
 * select the tab itself: it passes the tab's key to the navigate callback, which decides where to
 * go.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace Drarimex.App.ViewModels;

/// <summary>One thing in the navigation rail.</summary>
public sealed class NavSection(string key, string label, string subtitle, string icon, Side? side = null) : ObservableObject
{
    private bool _attention;
    private bool _shown = true;

    public Side? Side { get; } = side;

    public string Key { get; } = key;
    public string Label { get; } = label;
    public string Subtitle { get; } = subtitle;
    public string Icon { get; } = icon;

    /// <summary>
    /// Both flags are only stored and announced here, and whatever sets them lives outside this
    /// class.
    /// </summary>
    public bool NeedsAttention { get => _attention; set => Set(ref _attention, value); }
    public bool IsShown { get => _shown; set => Set(ref _shown, value); }
}

/// <summary>
/// One section's content: a row of tabs above the pages they switch between.
/// </summary>
public sealed class SectionPage : ObservableObject
{
    private SectionTab _current;

    public SectionPage(string key, params IReadOnlyList<SectionTab> tabs)
    {
        Key = key;
        Tabs = new ObservableCollection<SectionTab>(tabs);
        // The tab list must not be empty, because an empty list throws here.
        _current = tabs[0];
        _current.IsSelected = true;
    }

    public string Key { get; }
    public ObservableCollection<SectionTab> Tabs { get; }

    public SectionTab CurrentTab => _current;
    public object CurrentPage => _current.Page;

    public void Select(SectionTab tab)
    {
        // Selecting the tab that is already current does nothing and raises no notifications.
        if (ReferenceEquals(tab, _current)) return;
        _current.IsSelected = false;
        _current = tab;
        tab.IsSelected = true;
        Raise(nameof(CurrentTab));
        Raise(nameof(CurrentPage));
    }
}

/// <summary>One tab on a section's page: its page, and whether it's the one showing.</summary>
public sealed class SectionTab : ObservableObject
{
    private bool _selected;

    public SectionTab(string key, string label, object page, Action<string> navigate)
    {
        Key = key;
        Label = label;
        Page = page;
        SelectCommand = new RelayCommand(() => navigate(key));
    }

    public string Key { get; }
    public string Label { get; }
    public object Page { get; }          // the page's own view model

    public bool IsSelected { get => _selected; set => Set(ref _selected, value); }

    public ICommand SelectCommand { get; }
}
