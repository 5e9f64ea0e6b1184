/*
 * Backs the start-up apps, storage map and feedback pages. Start-up rows are listed
 * most-deferrable first. Flipping a row's switch changes the entry through StartupAppFix and hands
 * the returned restore point to the page, which chains the saves one after another, then updates
 * the page's error line and summary. The storage page scans one drive at a time on a worker
 * thread, cancelling any earlier scan. It then shows up to 40 children of the current node as rows
 * that can open deeper, reveal the item in Explorer, or recycle it after a second click. The
 * feedback page puts each message in an outbox before trying to send it, so a message that cannot
 * be sent is kept for later.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.VisualBasic.FileIO;
using Drarimex.App.Platform;
using Drarimex.Core.Audit;
using Drarimex.Core.Restore;
using Drarimex.Core.Startup;
using Drarimex.Core.Storage;

namespace Drarimex.App.ViewModels;

/// <summary>
/// An earlier version of a file, for Restore Points.
/// </summary>
public sealed record VersionItem(string When, string Size, System.Action Restore, string RestoreName)
{
    /// <summary>
    /// Exposes the Restore action given to the record as a bindable command.
    /// </summary>
    public ICommand RestoreCommand { get; } = new RelayCommand(Restore);
}

/// <summary>
/// Holds the start-up list page: the rows, one error line shared by all rows, and the chain of
/// pending restore-point saves.
/// </summary>
public sealed class StartupAppsViewModel : ObservableObject
{
    AppServices s;
    public StartupAppsViewModel(AppServices services) { s = services; Items = new(); _saving = Task.CompletedTask; }
    public ObservableCollection<StartupItem> Items { get; }

    /// <summary>
    /// Rows write this too, so a failed switch on any row shows on the page; setting null clears
    /// it, and HasError follows.
    /// </summary>
    string _error; public string Error { get => _error; internal set { Set(ref _error, value); Raise(nameof(HasError)); } }
    public bool HasError => Error != null;

    /// <summary>
    /// Worked example: five rows with three on, one of them CanWait, read "3 start with Windows · 2
    /// turned off · 1 could wait until you open it"; the turned-off part is dropped when nothing is
    /// off.
    /// </summary>
    public string Summary
    {
        get
        {
            int on = Items.Count(i => i.IsOn), off = Items.Count - on;
            int urgent = Items.Count(i => i.IsOn && i.Advice == StartupAdvice.CanWait);
            var text = $"{on} start with Windows" + (off > 0 ? $" · {off} turned off" : "");
            return urgent > 0 ? text + $" · {urgent} could wait until you open {(urgent == 1 ? "it" : "them")}" : text;
        }
    }

    public void Open()
    {
        Error = null; Items.Clear();
        try
        {
            // Rows are ranked by advice: CanWait first, then Keep, then everything else. Within a
            // rank they are sorted by name, ignoring case, so the apps most worth deferring head
            // the list.
            var rows = s.StartupApps.List()
                .OrderBy(e => StartupAdviceBook.For(e.ExePath).Item1 switch
                {
                    StartupAdvice.CanWait => 0, StartupAdvice.Keep => 1, _ => 2,
                }).ThenBy(e => e.Name, System.StringComparer.CurrentCultureIgnoreCase);
            foreach (var r in rows) Items.Add(new StartupItem(r, this, s));
        }
        catch (System.Exception ex) { Error = "Could not read the start-up list: " + ex.Message; }
        // Raised after a failure as well, so the summary matches the cleared list.
        Raise(nameof(Summary));
    }

    // The row saves its own restore point after a change. They are
    // serialised so two quick changes cannot interleave.
    Task _saving;
    internal void Changed() => Raise(nameof(Summary));

    /// <summary>
    /// Each save is chained onto the previous one with ContinueWith, which runs whether the earlier
    /// save succeeded or faulted. Unwrap makes _saving track the inner save rather than the
    /// scheduling step, so the next save waits for the real write to finish.
    /// </summary>
    internal void Save(Drarimex.Core.Restore.RestorePoint point)
    {
        _saving = _saving.ContinueWith(_ => s.Store.SaveAsync(point), TaskScheduler.Default).Unwrap();
        // A save that fails is shown on the page, since the change then has nothing to undo it by.
        _saving.ContinueWith(t => Error = "The change was made, but its restore point couldn't be saved: " + t.Exception!.GetBaseException().Message,
            System.Threading.CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.FromCurrentSynchronizationContext());
    }
}

/// <summary>
/// One start-up entry shown as a row with a switch; it keeps its own copy of the entry and replaces
/// it after each successful change.
/// </summary>
public sealed class StartupItem : ObservableObject
{
    readonly StartupAppsViewModel _page;
    readonly AppServices _services;
    StartupEntry _entry;
    bool _busy;

    public StartupItem(StartupEntry entry, StartupAppsViewModel page, AppServices services)
    {
        _entry = entry; _page = page; _services = services;
        (Advice, Note) = StartupAdviceBook.For(entry.ExePath);
        // RunningBytes yields a long only when the program is running; otherwise the row says it
        // is not running.
        var mem = services.StartupApps.RunningBytes(entry.ExePath);
        Running = mem is long bytes ? "Running now · " + Format.Bytes(bytes) : "Not running now";
    }

    public string Name => _entry.Name;
    public string SwitchName => "Start " + _entry.Name + " with Windows";
    /// <summary>
    /// Falls back from the description to the executable path, then to the raw command, then to
    /// empty.
    /// </summary>
    public string Description => _entry.Description ?? _entry.ExePath ?? _entry.Command ?? "";
    public StartupAdvice Advice { get; }
    public string Note { get; }
    public bool HasNote => Note != null;
    public string Running { get; }
    /// <summary>
    /// Example: a CanWait entry for all users reads "CAN WAIT  ·  ALL USERS". An untagged
    /// machine-scope entry would start with the separator, which Trim strips to leave "ALL USERS".
    /// An untagged user-scope entry becomes empty.
    /// </summary>
    public string Tag => ((Advice switch
    {
        StartupAdvice.Essential => "ESSENTIAL",
        StartupAdvice.Keep => "KEEP ON",
        StartupAdvice.CanWait => "CAN WAIT",
        _ => "",
    }) + (_entry.Scope == StartupScope.AllUsers ? "  ·  ALL USERS" : "")).Trim(' ', '·');
    public bool IsEssential => Advice == StartupAdvice.Essential;

    public bool IsOn
    {
        get => _entry.Enabled;
        set
        {
            // _busy blocks a nested write while a change is in progress.
            if (value == _entry.Enabled || _busy) return;
            _busy = true;
            try
            {
                // The change is applied first and returns the restore point describing it. Only
                // after it succeeds is the point queued and the local entry flipped, so a failure
                // leaves the entry in its old state.
                var point = StartupAppFix.Change(_services.StartupApps, _entry, value);
                _page.Save(point);
                _entry = _entry with { Enabled = value };
                _page.Error = null;
            }
            catch (System.UnauthorizedAccessException)
            {
                _page.Error = Name + " starts for every user of this PC, so Windows needs administrator rights to change it. Turn it off in Task Manager › Startup apps.";
            }
            catch (System.Exception ex) { _page.Error = "Could not change " + Name + ": " + ex.Message; }
            finally { _busy = false; }
            // Raised on success and on failure alike, so after a failure the bound switch re-reads
            // the unchanged entry and snaps back.
            Raise(nameof(IsOn));
            _page.Changed();
        }
    }
}

/// <summary>
/// Storage page: the drives to pick, the node currently shown and the scan in flight. _guarded
/// holds folders that are shown but passed to CanRecycle, with the Windows folder, as not to be
/// recycled.
/// </summary>
public sealed class StorageViewModel : ObservableObject
{
    readonly bool _demo;
    readonly string[] _guarded;
    System.Threading.CancellationTokenSource _scan;
    StorageNode _current;

    public StorageViewModel(bool demo)
    {
        _demo = demo;
        var user = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
        _guarded =
        [
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles),
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFilesX86),
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
            Path.Combine(user, "AppData"),
        ];
        // Up is enabled only while the shown node has a parent; Show asks for a re-query after
        // each move.
        UpCommand = new RelayCommand(_ => { if (_current?.Parent is { } up) Show(up); }, _ => _current?.Parent is not null);
        // Demo mode offers two fixed names; otherwise only fixed drives that are ready are listed.
        // Each button shows the name without its trailing backslash, such as "C:", but scans the
        // full root.
        var roots = demo ? new[] { "C:\\", "D:\\" } : System.IO.DriveInfo.GetDrives().Where(d => d.DriveType == System.IO.DriveType.Fixed && d.IsReady).Select(d => d.Name);
        foreach (var r in roots) Drives.Add(new StorageDrive(r.TrimEnd('\\'), () => ScanAsync(r)));
    }

    public ObservableCollection<StorageDrive> Drives { get; } = new();
    public ObservableCollection<StorageItem> Items { get; } = new();

    string _status = "Choose a drive to see what fills it.";
    public string Status { get => _status; private set => Set(ref _status, value); }
    public string Where => _current is null ? "" : $"{_current.Path} · {Format.Bytes(_current.Bytes)} in {_current.Files:N0} files";
    public bool HasMap => _current is not null;
    public ICommand UpCommand { get; }

    public async Task ScanAsync(string root)
    {
        // Cancels any earlier scan so that only the newest one reports progress or shows its map.
        _scan?.Cancel();
        var cts = _scan = new System.Threading.CancellationTokenSource();
        // Button names lack the trailing backslash, so the root "C:\" starts with "C:" and only
        // that drive is marked selected.
        foreach (var d in Drives) d.IsSelected = root.StartsWith(d.Name, System.StringComparison.OrdinalIgnoreCase);
        Status = "Measuring " + root.TrimEnd('\\') + "… This reads every folder once and can take a minute on a large drive.";
        _current = null; Items.Clear(); Raise(nameof(Where)); Raise(nameof(HasMap));

        // Raised from the scanner's worker thread, which is why the
        // dispatcher re-reads the token instead of trusting the capture: the
        // message must not overwrite the message that replaced it.
        System.Action<long> progress = n => Application.Current?.Dispatcher.BeginInvoke(new System.Action(() =>
        {
            if (!cts.IsCancellationRequested) Status = $"Measuring {root.TrimEnd('\\')}… {n:N0} files so far.";
        }));
        try
        {
            // The token also goes to Task.Run, so a scan cancelled before it starts never runs. A
            // cancelled scan is dropped silently, leaving the status to the scan that replaced it.
            var map = await Task.Run(() => _demo ? DemoMap(root) : StorageMap.Scan(root, progress, cts.Token), cts.Token);
            Status = "Largest first. Open a folder to look inside. Windows, installed programs and app data are shown but not offered for deletion: uninstall programs instead, and use Clean up for caches.";
            Show(map);
        }
        catch (System.OperationCanceledException) { }
    }

    /// <summary>
    /// Makes node the current view and lists at most 40 of its children, each sized against node's
    /// own total.
    /// </summary>
    void Show(StorageNode node)
    {
        _current = node; Items.Clear();
        foreach (var child in node.Children.Take(40))
            Items.Add(new StorageItem(child, node.Bytes,
                StorageMap.CanRecycle(child.Path, System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows), _guarded),
                Show, Recycle));
        Raise(nameof(Where)); Raise(nameof(HasMap));
        // Up's enabled state depends on _current, which WPF does not observe, so commands are
        // asked to re-query.
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Returns null on success, or the exception message for the row to show; other exception types
    /// are not caught here. Demo mode skips the file system but still updates the map.
    /// </summary>
    string Recycle(StorageNode node)
    {
        try
        {
            if (!_demo)
            {
                // The Recycle Bin, so it can be restored.
                if (node.IsFolder) FileSystem.DeleteDirectory(node.Path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                else FileSystem.DeleteFile(node.Path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
            }
            // The node leaves the map before the list is rebuilt, so the rebuilt list no longer
            // has it.
            node.Remove();
            if (_current is not null) Show(_current);
            Status = node.Name + " (" + Format.Bytes(node.Bytes) + ") is in the Recycle Bin. Empty it to get the space back, or restore it from there.";
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException) { return ex.Message; }
    }

    /// <summary>
    /// A feigned map, so the result can be shown without touching anyone's
    /// drive: proportions that look like a real PC, named plainly.
    /// </summary>
    static StorageNode DemoMap(string root)
    {
        // Only the top-level children are sorted; the user folder's children are added already in
        // descending size.
        var map = new StorageNode(root, root, true);
        // Users and Alex are added at 0 GB and take their size from what goes inside them: 212 +
        // 96 + 74 + 18 = 400 GB. That puts Users ahead of Program Files (140) and Windows (38).
        // Children[0] is read before the sort, while Users is still the first child.
        Up(map, "Users", 0);
        var user = map.Children[0];
        Up(user, "Alex", 0);
        var me = user.Children[0];
        Up(me, "KeyShot renders", 212, true, 3400);
        Up(me, "Downloads", 96, true, 880);
        Up(me, "Rhino projects", 74, true, 5200);
        Up(me, "Old exports.zip", 18, false);
        Up(map, "Program Files", 140, true, 90000);
        Up(map, "Windows", 38, true, 210000);
        map.Children.Sort((a, b) => b.Bytes.CompareTo(a.Bytes));
        return map;
    }
    /// <summary>
    /// Adds a child of gb gibibytes, then walks up the Parent chain adding its bytes and file count
    /// to every ancestor, so each folder's total covers everything beneath it. gb is a long, so 212
    /// × 1024³ = 227,633,266,688 is computed without overflow.
    /// </summary>
    internal static void Up(StorageNode parent, string name, long gb, bool folder = true, long files = 1200)
    {
        var n = new StorageNode(name, Path.Combine(parent.Path, name), folder) { Bytes = gb * 1024 * 1024 * 1024, Files = folder ? files : 1, Parent = parent };
        parent.Children.Add(n);
        for (var up = parent; up is not null; up = up.Parent) { up.Bytes += n.Bytes; up.Files += n.Files; }
    }
}

/// <summary>
/// A drive button; ScanAsync sets IsSelected to highlight the drive being measured.
/// </summary>
public sealed class StorageDrive : ObservableObject
{
    public StorageDrive(string name, System.Action scan) { Name = name; ScanCommand = new RelayCommand(_ => scan()); }
    public string Name { get; }
    bool _isSelected; public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }
    public ICommand ScanCommand { get; }
    public string ScanName => "Measure drive " + Name;
}

/// <summary>
/// One child row of the current node, with its share of the parent and its actions.
/// </summary>
public sealed class StorageItem : ObservableObject
{
    readonly StorageNode _node;
    readonly System.Func<StorageNode, string> _recycle;

    public StorageItem(StorageNode node, long parentBytes, bool canRecycle, System.Action<StorageNode> open, System.Func<StorageNode, string> recycle)
    {
        _node = node; _recycle = recycle;
        CanRecycle = canRecycle;
        // Share is 0 when the parent is empty, which avoids dividing by zero; otherwise, for
        // example, 100 GB in a 400 GB folder gives 0.25.
        Share = parentBytes <= 0 ? 0 : (double)node.Bytes / parentBytes;
        // Opening is offered only for folders that have something inside.
        OpenCommand = new RelayCommand(_ => open(node), _ => node.IsFolder && node.Children.Count > 0);
        ShowCommand = new RelayCommand(_ =>
        {
            // Asks Explorer to open the containing folder with this item highlighted; a failure to
            // start it is ignored.
            try { Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + node.Path + "\"") { UseShellExecute = true }); }
            catch (System.ComponentModel.Win32Exception) { }
        });
        RecycleCommand = new RelayCommand(_ =>
        {
            // The first click only arms the confirmation and relabels the button. The second click
            // recycles and shows any error message on the row, while null clears the message.
            if (!_confirming) { _confirming = true; Raise(nameof(RecycleText)); return; }
            Message = _recycle(_node);
        });
    }

    public string Name => _node.Name;
    public string Size => Format.Bytes(_node.Bytes);
    public string Kind => _node.IsFolder ? $"Folder · {_node.Files:N0} files" : "File";
    public double Share { get; }
    /// <summary>
    /// A full share gives a bar 260 wide, and the bar never drops below 2. A share of 0.25 gives
    /// 65, and a tiny share stays visible.
    /// </summary>
    public double BarWidth => System.Math.Max(2, Share * 260);
    public string Percent => $"{Share:P0}";
    public bool CanRecycle { get; }

    bool _confirming;
    public bool IsFolder => _node.IsFolder;
    public string RecycleText => _confirming ? "SURE? CLICK AGAIN" : "RECYCLE";
    public string RecycleName => "Recycle " + Name;
    public string OpenName => "Open " + Name;
    string _message;
    public string Message { get => _message; private set { Set(ref _message, value); Raise(nameof(HasMessage)); } }
    public bool HasMessage => Message is not null;
    public ICommand OpenCommand { get; }
    public ICommand ShowCommand { get; }
    public ICommand RecycleCommand { get; }
}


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

    readonly Drarimex.Core.Suggestions.SuggestionOutbox _outbox;
    readonly Drarimex.Core.Suggestions.ISuggestionSender _sender;
    bool _sending;

    public SuggestionsViewModel(Drarimex.Core.Suggestions.SuggestionOutbox outbox, Drarimex.Core.Suggestions.ISuggestionSender sender)
    {
        _outbox = outbox; _sender = sender;
        SendCommand = new AsyncCommand(SendAsync, () => CanSend);
        // The command parameter names a SuggestionKind; anything that doesn't parse, null
        // included, selects Suggestion.
        PickCommand = new RelayCommand(p => Kind = System.Enum.TryParse<Drarimex.Core.Suggestions.SuggestionKind>(p as string, out var k) ? k : Drarimex.Core.Suggestions.SuggestionKind.Suggestion);
        // Returns from the finished view to the form.
        AnotherCommand = new RelayCommand(() => Done = false);
    }

    Drarimex.Core.Suggestions.SuggestionKind _kind;
    public Drarimex.Core.Suggestions.SuggestionKind Kind
    {
        get => _kind;
        set { Set(ref _kind, value); Raise(nameof(IsIdea)); Raise(nameof(IsProblem)); Raise(nameof(IsOther)); Raise(nameof(Prompt)); }
    }
    public bool IsIdea => Kind == Drarimex.Core.Suggestions.SuggestionKind.Suggestion;
    public bool IsProblem => Kind == Drarimex.Core.Suggestions.SuggestionKind.Problem;
    public bool IsOther => Kind == Drarimex.Core.Suggestions.SuggestionKind.Other;
    public string Prompt => Kind switch
    {
        Drarimex.Core.Suggestions.SuggestionKind.Suggestion => "What would make Drarimex better for you?",
        Drarimex.Core.Suggestions.SuggestionKind.Problem => "What happened, and what did you expect instead?",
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
        var item = new Drarimex.Core.Suggestions.Suggestion(
            Kind, Text.Trim(), System.String.IsNullOrWhiteSpace(Contact) ? null : Contact.Trim(),
            AppInfo.Version.ToString(3), System.DateTimeOffset.Now);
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
        catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException)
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
