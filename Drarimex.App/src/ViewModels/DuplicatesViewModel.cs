/*
 * Finds and removes duplicate files. A search runs the finder on a worker thread, or returns made-up
 * sets in demo mode. Each set found becomes a group of copies, and each copy can be recycled with two
 * clicks. A group's remaining count decides whether each copy may still be recycled and how much space
 * is left to free. Every recycle refreshes the whole group and then calls back to the screen to
 * recount its summary.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Drarimex.App.Platform;
using Drarimex.Core.Storage;

namespace Drarimex.App.ViewModels;

/// <summary>
/// Runs one search at a time and holds the groups it found; groups report back through Recount
/// whenever a copy is recycled.
/// </summary>
public sealed class DuplicatesViewModel : ObservableObject
{
    /// <summary>The standard user folders searched for duplicates, with the names shown for them.</summary>
    private static readonly (string Label, Environment.SpecialFolder Folder)[] Places =
    [
        ("Desktop", Environment.SpecialFolder.DesktopDirectory),
        ("Documents", Environment.SpecialFolder.MyDocuments),
        ("Pictures", Environment.SpecialFolder.MyPictures),
        ("Videos", Environment.SpecialFolder.MyVideos),
        ("Music", Environment.SpecialFolder.MyMusic)
    ];

    /// <summary>
    /// When true, the search returns the made-up sets from DemoAsync and no copy is ever opened in
    /// Explorer or removed from disk.
    /// </summary>
    private readonly bool _demo;
    private readonly SnapshotService _snapshots;
    /// <summary>
    /// The source for the current search; starting a new search cancels the previous one.
    /// </summary>
    private CancellationTokenSource? _scan;
    /// <summary>
    /// _searched stays true after the first finished search, so the button reads LOOK AGAIN even
    /// when nothing was found.
    /// </summary>
    private bool _busy, _searched;
    private string _status = "";

    public ObservableCollection<DuplicateGroup> Groups { get; } = [];
    public string Summary { get; private set; } = "";

    public DuplicatesViewModel(bool demo, SnapshotService snapshots)
    {
        _demo = demo;
        _snapshots = snapshots;
        // The command is disabled while a search is running.
        FindCommand = new AsyncCommand(FindAsync, () => !_busy);
        _status = $"Looks in {string.Join(", ", RootNames)}. Only files of 1 MB or more, and only exact copies: every byte the same, whatever the name.";
    }
    private static IEnumerable<string> RootNames
    {
        get
        {
            var list = new List<string>();
            // Display order puts Downloads after the first two labels, Desktop and Documents, and
            // ends with the project folders.
            list.AddRange(Places.Take(2).Select(p => p.Label));
            list.Add("Downloads");
            list.AddRange(Places.Skip(2).Select(p => p.Label));
            list.Add("your project folders");
            return list;
        }
    }

    /// <remarks>
    /// The standard folders, Downloads, and the project folders from the settings that are not on a network share.
    /// </remarks>
    private IEnumerable<string> Roots()
    {
        foreach (var (_, f) in Places) yield return Environment.GetFolderPath(f);
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        // Paths starting with two backslashes are network shares and are left out; the ordinal
        // comparison matches the characters exactly.
        foreach (var folder in _snapshots.Settings.Folders.Where(f => !f.StartsWith(@"\\", StringComparison.Ordinal)))
            yield return folder;
    }

    public string Status { get => _status; private set => Set(ref _status, value); }
    public bool HasResults => Groups.Count > 0;
    public string FindText => Groups.Count > 0 || _searched ? "LOOK AGAIN" : "FIND DUPLICATES";
    public ICommand FindCommand { get; }

    private async Task FindAsync()
    {
        _scan?.Cancel();
        var cts = _scan = new CancellationTokenSource();
        _busy = true;
        // Makes WPF ask for CanExecute again now, so the button greys out as soon as the search
        // starts.
        CommandManager.InvalidateRequerySuggested();
        Groups.Clear();
        Summary = "";
        Raise(nameof(Summary));
        Raise(nameof(HasResults));
        Status = "Looking… Files are compared by size first, so most are never opened.";

        // The finder reports progress from the worker thread, so the text is posted to the UI
        // thread. The check uses the captured cts, not _scan, so a cancelled search cannot
        // overwrite the status of a newer one.
        Action<string> progress = text => Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            if (!cts.IsCancellationRequested) Status = $"Looking… {text}.";
        });

        try
        {
            var roots = Roots().ToList();
            // The snapshot store's own folder is skipped, so the app's stored copies are never
            // reported as duplicates.
            var skip = new[] { _snapshots.Store.Root };
            // DefaultMinimum is 1,048,576 bytes, the 1 MB minimum named in the status text.
            var sets = _demo ? await DemoAsync()
                             : await Task.Run(() => DuplicateFinder.Find(roots, skip, DuplicateFinder.DefaultMinimum, progress, cts.Token), cts.Token);

            // Only the first 60 sets are shown.
            foreach (var set in sets.Take(60)) Groups.Add(new DuplicateGroup(set, _demo, Recount));
            _searched = true;
            Status = sets.Count > 0
                ? "The oldest copy of each is marked as the original. Recycle the others, or keep any you need where they are: nothing is removed by itself."
                : "No duplicates. Every file of 1 MB or more in these folders is one of a kind.";
            // The summary counts only the groups shown, which is at most 60 even when more sets
            // were found.
            Recount();
        }
        catch (OperationCanceledException) { }
        finally
        {
            // Runs on success, failure and cancellation, so the button is always enabled again.
            _busy = false;
            Raise(nameof(FindText));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>Called after any copy is recycled: recounts and always states what is left to act on.</summary>
    private void Recount()
    {
        // Groups with two or more copies left. With 3 copies of 4300 MB and 2 copies of 96 MB,
        // both groups count: 8600 MB + 96 MB = 8696 MB, shown as "Two files are kept more than
        // once · 8.5 GB to free".
        var left = Groups.Where(g => !g.Done).ToList();
        Summary = Groups.Count == 0 ? ""
            : left.Count == 0 ? "Every duplicate found is in the Recycle Bin. Empty it to get the space back."
            : $"{Format.Count(left.Count)} {(left.Count == 1 ? "file is" : "files are")} kept more than once · {Format.Bytes(left.Sum(g => g.Wasted))} to free";
        Raise(nameof(Summary));
        Raise(nameof(HasResults));
    }

    /// <summary>Copies that are not really there, so the screen can be seen without real files.</summary>
    private static async Task<IReadOnlyList<DuplicateSet>> DemoAsync()
    {
        await Task.Delay(1200); // Long enough for the line above to be read, short enough not to irritate.

        var me = @"C:\Users\you";
        // Sizes are given in units of 1024 × 1024 bytes. Each file's modified time is that many
        // days before today's UTC date.
        const long Mb = 1024 * 1024;
        var today = DateTime.UtcNow.Date;
        DuplicateSet Set(long mb, params (string Path, int DaysOldest)[] files) => new(
            mb * Mb,
            files.Select(f => new DuplicateFile(Path.Combine(me, f.Path), today.AddDays(-f.DaysOldest))).ToList());

        // Each set lists its oldest file first, because the first file becomes the ORIGINAL.
        return
        [
            Set(4300, (@"Videos\Showreel 2026 final.mp4", 40), (@"Downloads\Showreel 2026 final.mp4", 12), (@"Desktop\Showreel for client.mp4", 3)),
            Set(1800, (@"Documents\Rhino projects\Pavilion\Pavilion facade.3dm", 60), (@"Documents\Rhino projects\Pavilion\Pavilion facade - Copy.3dm", 21)),
            Set(640, (@"Downloads\Blender-4.2-windows-x64.zip", 90), (@"Downloads\Blender-4.2-windows-x64 (1).zip", 89)),
            Set(96, (@"Pictures\Renders\Chair study 4K.png", 14), (@"Documents\Portfolio\Chair study 4K.png", 9))
        ];
    }
}

/// <summary>
/// Wraps one set of identical files. The count of copies not yet recycled drives Wasted, Done and
/// each copy's CanRecycle.
/// </summary>
public sealed class DuplicateGroup : ObservableObject
{
    private readonly DuplicateSet _set;

    public DuplicateGroup(DuplicateSet set, bool demo, Action changed)
    {
        _set = set;
        // Only index 0 is marked as the original. Every copy shares this group and the screen's
        // recount callback.
        Copies = new ObservableCollection<DuplicateCopy>(set.Files.Select((f, i) => new DuplicateCopy(f, i == 0, demo, this, changed)));
    }

    public string Name => _set.Name;
    /// <summary>
    /// One copy is always kept, so only the others count as waste. For example, 4300 MB with 3
    /// copies left gives 8600 MB, and a group with one copy left gives 0.
    /// </summary>
    public long Wasted => _set.Size * (Remaining - 1);

    /// <summary>Copies not yet in the Recycle Bin.</summary>
    public int Remaining => Copies.Count(c => !c.IsRecycled);

    public string Detail => $"{Format.Bytes(_set.Size)} each · {Remaining} copies · {Format.Bytes(Wasted)} to free";

    /// <summary>Fewer than two copies left: nothing more to remove from this group.</summary>
    public bool Done => Remaining <= 1;
    public ObservableCollection<DuplicateCopy> Copies { get; }
    /// <summary>
    /// Passed back to the finder, which checks the copy against what the search saw.
    /// </summary>
    internal DuplicateSet Set => _set;

    /// <remarks>
    /// Every copy is refreshed whenever one of them is recycled, not just the one that was pressed.
    /// </remarks>
    internal void Refresh()
    {
        Raise(nameof(Detail));
        // CanRecycle of every copy depends on Remaining. When the second-to-last copy goes, the
        // last one must turn its button off.
        foreach (var copy in Copies) copy.Refresh();
    }
}

/// <summary>
/// One file within a group. It can open its folder in Explorer or be sent to the Recycle Bin after
/// a confirming second click.
/// </summary>
public sealed class DuplicateCopy : ObservableObject
{
    private readonly DuplicateFile _file;
    private readonly DuplicateGroup _group;
    private readonly Action _changed;
    private readonly bool _demo;
    /// <summary>
    /// Set by the first press of RECYCLE and cleared by the second.
    /// </summary>
    private bool _confirming;
    private string? _message;

    public DuplicateCopy(DuplicateFile file, bool original, bool demo, DuplicateGroup group, Action changed)
    {
        _file = file;
        _group = group;
        _changed = changed;
        _demo = demo;
        IsOriginal = original;
        ShowCommand = new RelayCommand(_ =>
        {
            // In demo mode the paths do not exist, so nothing is opened.
            if (_demo) return;
            try
            {
                // /select opens the containing folder with the file highlighted. The path is
                // quoted so that spaces in it survive. If Explorer cannot be started, the
                // Win32Exception is ignored.
                Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{file.Path}\"") { UseShellExecute = true });
            }
            catch (Win32Exception) { }
        });
        RecycleCommand = new RelayCommand(_ => Recycle(), _ => CanRecycle);
    }

    public string Folder => Path.GetDirectoryName(_file.Path) ?? "";
    public string FileName => Path.GetFileName(_file.Path);
    /// <summary>
    /// The modified time is read as UTC, because it is given a zero offset.
    /// </summary>
    public string When => $"Changed {Format.Ago(new DateTimeOffset(_file.Modified, TimeSpan.Zero))}";
    public bool IsOriginal { get; }
    public bool IsRecycled { get; private set; }

    /// <summary>Never the last copy left: this is what stops somebody recycling all of them while
    /// going through them one at a time.</summary>
    public bool CanRecycle => !IsRecycled && _group.Remaining > 1;
    public string RecycleText => _confirming ? "SURE? CLICK AGAIN" : "RECYCLE";
    public string RecycleName => "Recycle " + _file.Path;
    public string Tag => IsRecycled ? "IN THE RECYCLE BIN" : IsOriginal ? "ORIGINAL" : "";
    public string? Message { get => _message; private set { Set(ref _message, value); Raise(nameof(HasMessage)); } }
    public bool HasMessage => Message != null;
    public ICommand ShowCommand { get; }
    public ICommand RecycleCommand { get; }

    /// <summary>
    /// Also prompts WPF to query command states again, because CanRecycle can change without this
    /// copy being pressed.
    /// </summary>
    internal void Refresh() { Raise(nameof(CanRecycle)); Raise(nameof(Tag)); CommandManager.InvalidateRequerySuggested(); }

    /// <summary>The first press asks for confirmation and only the second one does anything.</summary>
    /// <remarks>
    /// Checked again immediately before going, on the file and not on what was found, so a copy
    /// changed since the search is not removed. The file is sent to the Recycle Bin, never deleted.
    /// </remarks>
    private void Recycle()
    {
        if (!_confirming) { _confirming = true; Raise(nameof(RecycleText)); return; }
        // Disarmed before acting, so after a failure or refusal the next attempt needs two presses
        // again.
        _confirming = false;
        Raise(nameof(RecycleText));

        try
        {
            if (!_demo)
            {
                // Checks the group and this file on disk before anything is removed.
                if (!DuplicateFinder.SafeToRemove(_group.Set, _file))
                {
                    Message = "This copy, or the others, changed since the search. Look again before removing anything.";
                    return;
                }
                // OnlyErrorDialogs shows no progress window, only error dialogs. If the user
                // cancels such a dialog, an OperationCanceledException is thrown and caught below.
                Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(
                    _file.Path,
                    Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                    Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
            }
            // Marked first, so the Remaining count read by the group refresh and the screen
            // recount already excludes this copy.
            IsRecycled = true;
            Message = null;
            _group.Refresh();
            _changed();
        }
        // What Windows refused to do, shown as the message it already has.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException) { Message = ex.Message; }
    }
}
