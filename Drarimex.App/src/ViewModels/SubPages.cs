/*
 * Uses the same single-selection pattern as a section's tabs, but looks places up by key. SubPages
 * starts on the first item. Select ignores unknown keys and the current item, otherwise swaps the
 * IsSelected flags and raises Current and CurrentPage. Each SubPage's command sends its key to the
 * navigate callback rather than selecting itself.
 */
using System.Linq;
using System.Windows.Input;

namespace Drarimex.App.ViewModels;

/// <summary>
/// The places you can go on one page.
/// </summary>
public sealed class SubPages : ObservableObject
{
    private SubPage _current;

    public SubPages(IReadOnlyList<SubPage> items)
    {
        Items = items;
        // The list must not be empty, because an empty list throws here.
        _current = items[0];
        _current.IsSelected = true;
    }

    public IReadOnlyList<SubPage> Items { get; }
    public SubPage Current => _current;
    public object CurrentPage => _current.Page;

    /// <summary>Whether this page has this place at all (some tools only have one).</summary>
    public bool Has(string key) => Items.Any(i => i.Key == key);

    /// <summary>Open a place by its name.</summary>
    public void Select(string key)
    {
        // If two items share a key, the first one wins, and Has reports true for either.
        var item = Items.FirstOrDefault(i => i.Key == key);
        if (item is null || ReferenceEquals(item, _current)) return;
        _current.IsSelected = false;
        _current = item;
        item.IsSelected = true;
        Raise(nameof(Current));
        Raise(nameof(CurrentPage));
    }
}

/// <summary>One place on a page: its page, and whether it's the one showing.</summary>
public sealed class SubPage : ObservableObject
{
    private bool _selected;

    public SubPage(string key, string label, object page, Action<string> navigate)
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
