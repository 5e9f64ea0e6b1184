/*
 * Holds one spec label with one or more pages of value, note and attention flag, and lets the view
 * step through them with Next and Previous commands that wrap around at either end.
 */
namespace Drarimex.App.ViewModels;

public sealed class SpecItem : ObservableObject
{
    /// <summary>
    /// A single value becomes a one-page list, so CanCycle is false.
    /// </summary>
    public SpecItem(string label, string value, string note, bool needsAttention, bool isFirst)
        : this(label, new[] { new Page(value, note, needsAttention) }, isFirst)
    {
    }

    public SpecItem(string label, IReadOnlyList<Page> pages, bool isFirst)
    {
        Label = label;
        IsFirst = isFirst;
        // An empty list becomes one "Not found" page, so index 0 is always valid and Go never
        // divides by zero.
        _pages = pages.Count == 0 ? new[] { new Page("Not found", "", false) } : pages;
        NextCommand = new RelayCommand(_ => Go(1));
        PreviousCommand = new RelayCommand(_ => Go(-1));
    }

    public string Label { get; }
    public bool IsFirst { get; }
    public string Value => _pages[_index].Value;
    public string Note => _pages[_index].Note;
    public bool NeedsAttention => _pages[_index].NeedsAttention;
    public bool CanCycle => _pages.Count > 1;
    public string PageText => $"{_index + 1}/{_pages.Count}";
    public string NextName => "Next " + Label.ToLowerInvariant();
    public string PreviousName => "Previous " + Label.ToLowerInvariant();
    public RelayCommand NextCommand { get; }
    public RelayCommand PreviousCommand { get; }

    private readonly IReadOnlyList<Page> _pages;
    private int _index;

    private void Go(int step)
    {
        // Adding Count keeps the operand non-negative, because C# % keeps the dividend's sign:
        // with 3 pages at index 0, stepping -1 gives (0 - 1 + 3) % 3 = 2.
        _index = (_index + step + _pages.Count) % _pages.Count;
        Raise(nameof(Value));
        Raise(nameof(Note));
        Raise(nameof(NeedsAttention));
        Raise(nameof(PageText));
    }

    public sealed record Page(string Value, string Note, bool NeedsAttention);
}
