/*
 * Backs the storage map page. The storage page scans one drive at a time on a worker thread,
 * cancelling any earlier scan. It then shows up to 40 children of the current node as rows that can
 * open deeper, reveal the item in Explorer, or recycle it after a second click.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.VisualBasic.FileIO;
using Drarimex.Core.Storage;

namespace Drarimex.App.ViewModels;

/// <summary>
/// Storage page: the drives to pick, the node currently shown and the scan in flight. _guarded
/// holds folders that are shown but passed to CanRecycle, with the Windows folder, as not to be
/// recycled.
/// </summary>
public sealed class StorageViewModel : ObservableObject
{
    readonly bool _demo;
    readonly string[] _guarded;
    CancellationTokenSource _scan;
    StorageNode _current;

    public StorageViewModel(bool demo)
    {
        _demo = demo;
        var user = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        _guarded =
        [
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            Path.Combine(user, "AppData"),
        ];
        // Up is enabled only while the shown node has a parent; Show asks for a re-query after
        // each move.
        UpCommand = new RelayCommand(_ => { if (_current?.Parent is { } up) Show(up); }, _ => _current?.Parent is not null);
        // Demo mode offers two fixed names; otherwise only fixed drives that are ready are listed.
        // Each button shows the name without its trailing backslash, such as "C:", but scans the
        // full root.
        var roots = demo ? new[] { "C:\\", "D:\\" } : DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady).Select(d => d.Name);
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
        var cts = _scan = new CancellationTokenSource();
        // Button names lack the trailing backslash, so the root "C:\" starts with "C:" and only
        // that drive is marked selected.
        foreach (var d in Drives) d.IsSelected = root.StartsWith(d.Name, StringComparison.OrdinalIgnoreCase);
        Status = "Measuring " + root.TrimEnd('\\') + "… This reads every folder once and can take a minute on a large drive.";
        _current = null; Items.Clear(); Raise(nameof(Where)); Raise(nameof(HasMap));

        // Raised from the scanner's worker thread, which is why the
        // dispatcher re-reads the token instead of trusting the capture: the
        // message must not overwrite the message that replaced it.
        Action<long> progress = n => Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            if (!cts.IsCancellationRequested) Status = $"Measuring {root.TrimEnd('\\')}… {n:N0} files so far.";
        });
        try
        {
            // The token also goes to Task.Run, so a scan cancelled before it starts never runs. A
            // cancelled scan is dropped silently, leaving the status to the scan that replaced it.
            var map = await Task.Run(() => _demo ? DemoMap(root) : StorageMap.Scan(root, progress, cts.Token), cts.Token);
            Status = "Largest first. Open a folder to look inside. Windows, installed programs and app data are shown but not offered for deletion: uninstall programs instead, and use Clean up for caches.";
            Show(map);
        }
        catch (OperationCanceledException) { }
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
                StorageMap.CanRecycle(child.Path, Environment.GetFolderPath(Environment.SpecialFolder.Windows), _guarded),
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
        AddChild(map, "Users", 0);
        var user = map.Children[0];
        AddChild(user, "Alex", 0);
        var me = user.Children[0];
        AddChild(me, "KeyShot renders", 212, true, 3400);
        AddChild(me, "Downloads", 96, true, 880);
        AddChild(me, "Rhino projects", 74, true, 5200);
        AddChild(me, "Old exports.zip", 18, false);
        AddChild(map, "Program Files", 140, true, 90000);
        AddChild(map, "Windows", 38, true, 210000);
        map.Children.Sort((a, b) => b.Bytes.CompareTo(a.Bytes));
        return map;
    }
    /// <summary>
    /// Adds a child of gb gibibytes, then walks up the Parent chain adding its bytes and file count
    /// to every ancestor, so each folder's total covers everything beneath it. gb is a long, so 212
    /// × 1024³ = 227,633,266,688 is computed without overflow.
    /// </summary>
    internal static void AddChild(StorageNode parent, string name, long gb, bool folder = true, long files = 1200)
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
    public StorageDrive(string name, Action scan) { Name = name; ScanCommand = new RelayCommand(_ => scan()); }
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
    readonly Func<StorageNode, string> _recycle;

    public StorageItem(StorageNode node, long parentBytes, bool canRecycle, Action<StorageNode> open, Func<StorageNode, string> recycle)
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
    public double BarWidth => Math.Max(2, Share * 260);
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
