/*
 * Backs the snapshot settings screen. Every bound property reads the service's current settings
 * record, and every change goes back through _service.Update as a with-expression copy, never as
 * an edit in place. The service's Changed event runs Refresh, which rebuilds the folder, auto-save
 * and snapshot collections, recomputes the summary and raises notifications for every derived
 * property, so the setters here raise none themselves. In demo mode, actions that would touch the
 * disk or open dialogs only post a message. IntervalItem, FolderItem and SnapshotFileItem are row
 * objects that call back into this view model through the owner or delegates they are given.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows.Input;
using Drarimex.App.Platform;
using Drarimex.Core.Snapshots;
using Microsoft.Win32;

namespace Drarimex.App.ViewModels;

public sealed class SnapshotsViewModel : ObservableObject
{
    private readonly SnapshotService _service;
    private readonly bool _demo;

    public SnapshotsViewModel(SnapshotService service, bool demo)
    {
        _service = service;
        _demo = demo;
        // Subscribed before the first Refresh, so every Update made by the setters and commands
        // below comes back as a full refresh. The handler is never removed here, so the service
        // keeps this view model alive.
        service.Changed += Refresh;

        AddFolderCommand = new RelayCommand(AddFolder);
        ChangeRootCommand = new RelayCommand(ChangeRoot, () => !_demo);
        // The can-execute checks compare against the two ends of the Budgets ladder, so More is
        // disabled at 500 and Less at 5. A stored budget that is not on the ladder, such as 30,
        // leaves both enabled.
        MoreSpaceCommand = new RelayCommand(() => StepBudget(1), () => Settings.BudgetGb < Budgets[^1]);
        LessSpaceCommand = new RelayCommand(() => StepBudget(-1), () => Settings.BudgetGb > Budgets[0]);
        OpenRootCommand = new RelayCommand(() => Open(_service.Store.Root), () => !_demo);
        AddFilesCommand = new RelayCommand(AddFiles);
        AddToRhinoCommand = new RelayCommand(AddToRhino);
        // Each item asks this view model whether it is the selected one, so Refresh must call
        // item.Refresh for the selection to follow a change.
        Intervals = AutoSaveIntervals.Minutes.Select(m => new IntervalItem(m, this)).ToList();
        Refresh();
    }

    /// <summary>
    /// Read fresh on every access, so the REMOVE lambdas built in Refresh filter the settings that
    /// are current when clicked, not the ones from when the row was built.
    /// </summary>
    private SnapshotSettings Settings => _service.Settings;

    public bool Enabled
    {
        get => Settings.Enabled;
        set => _service.Update(Settings with { Enabled = value });
    }

    public bool Everywhere
    {
        get => Settings.Everywhere;
        set
        {
            // Turning Everywhere on also forces Enabled on, while turning it off leaves Enabled as
            // it was.
            _service.Update(Settings with { Everywhere = value, Enabled = value || Settings.Enabled });
            if (value)
                Message = "Watching every drive. Project files opened in the last three days are being copied now, and every save from here on.";
        }
    }

    public bool OnlyMine
    {
        get => Settings.OnlyMine;
        set => _service.Update(Settings with { OnlyMine = value });
    }

    public string FoldersHeading => Settings.Everywhere ? "ALSO THESE FOLDERS" : "ONLY THESE FOLDERS";

    /// <summary>
    /// Drive roots lose their trailing backslash, so roots such as C:\ and D:\ read as "Watching C:
    /// and D:.".
    /// </summary>
    public string EverywhereText => _demo
        ? "Watching C: and D:."
        : "Watching " + string.Join(" and ", SnapshotService.Drives().Select(d => d.TrimEnd('\\'))) + ".";

    public ObservableCollection<FolderItem> Folders { get; } = [];
    public ObservableCollection<FolderItem> Suggestions { get; } = [];
    public ObservableCollection<SnapshotFileItem> Files { get; } = [];

    public bool HasFolders => Folders.Count > 0;
    public bool HasSuggestions => Suggestions.Count > 0;
    /// <summary>
    /// _looked stays false until the first suggestion scan in Open completes, so the empty-state
    /// hint cannot show before the scan has run.
    /// </summary>
    public bool NoSuggestions => _looked && Suggestions.Count == 0 && Folders.Count == 0 && !Settings.Everywhere;
    public bool HasFiles => Files.Count > 0;
    public string Summary { get; private set; } = "";

    public string RootText => _demo ? @"C:\Users\you\AppData\Local\Drarimex\Snapshots" : _service.Store.Root;
    public string BudgetText => $"{Settings.BudgetGb} GB";

    /// <summary>
    /// Space limits in GB that StepBudget moves along. The list must stay in ascending order,
    /// because the More and Less can-execute checks use its first and last entries as the bounds.
    /// </summary>
    private static readonly int[] Budgets = [5, 10, 25, 50, 100, 250, 500];

    public string? Message
    {
        get => _message;
        // HasMessage is computed from Message, so it is raised after the value changes. Error
        // below follows the same pattern.
        private set { Set(ref _message, value); Raise(nameof(HasMessage)); }
    }
    private string? _message;
    public bool HasMessage => Message is not null;

    public string? Error
    {
        get => _error;
        private set { Set(ref _error, value); Raise(nameof(HasError)); }
    }
    private string? _error;
    public bool HasError => Error is not null;

    public ICommand AddFolderCommand { get; }
    public ICommand ChangeRootCommand { get; }
    public ICommand MoreSpaceCommand { get; }
    public ICommand LessSpaceCommand { get; }
    public ICommand OpenRootCommand { get; }

    private bool _looked;

    public bool HasAutoFiles => AutoFiles.Count > 0;
    public ObservableCollection<FolderItem> AutoFiles { get; } = [];
    public IReadOnlyList<IntervalItem> Intervals { get; }

    public int IntervalMinutes
    {
        // Both read and write go through AutoSaveIntervals.Normalize, so the value that
        // IntervalItem compares against follows the same rule whether it was stored earlier or
        // chosen just now.
        get => AutoSaveIntervals.Normalize(Settings.IntervalMinutes);
        set => _service.Update(Settings with { IntervalMinutes = AutoSaveIntervals.Normalize(value) });
    }

    public bool CrashGuard
    {
        get => Settings.CrashGuard;
        set => _service.Update(Settings with { CrashGuard = value });
    }

    /// <summary>
    /// The wording switches to singular verbs when exactly one file is chosen, and it uses the
    /// normalised interval through IntervalText.
    /// </summary>
    public string AutoSummary =>
        AutoFiles.Count == 0
            ? "Choose the files you're working on. Drarimex copies them on a timer, like Rhino's AutoSave, and skips a copy when nothing changed."
            : $"{Format.Count(AutoFiles.Count)} {(AutoFiles.Count == 1 ? "file is" : "files are")} copied every {IntervalText(IntervalMinutes)} while {(AutoFiles.Count == 1 ? "it changes" : "they change")}.";

    public string GuardText => _service.LastGuard is { } last ? "Last copy: " + last : "Nothing unusual so far.";

    /// <summary>
    /// A value of 60 gives "hour", so the sentence reads "every hour", and any other value, such as
    /// 10, gives "every 10 minutes".
    /// </summary>
    public static string IntervalText(int minutes) => minutes == 60 ? "hour" : $"{minutes} minutes";

    public ICommand AddFilesCommand { get; }

    public bool HasRhino => _rhinos.Count > 0;
    /// <summary>
    /// Offered only when at least one version was found, the plug-in is not yet added, and either
    /// demo mode is on or RhinoPlugIn.IsCarried is true.
    /// </summary>
    public bool CanAddToRhino => HasRhino && !_rhinoAdded && (_demo || RhinoPlugIn.IsCarried);
    public string RhinoTitle => _rhinoAdded ? "Rhino plug-in" : "Save unsaved Rhino work too";
    public string? RhinoText { get; private set; } = "";
    public ICommand AddToRhinoCommand { get; }

    private IReadOnlyList<string> _rhinos = [];
    private bool _rhinoAdded;

    /// <summary>
    /// Keeps the text before the first dot of each version and joins the results with a final
    /// "and". For example, "7.0","8.0" gives "7 and 8", and "6.1","7.0","8.0" gives "6, 7 and 8".
    /// An empty list gives "".
    /// </summary>
    private static string Versions(IEnumerable<string> v)
    {
        var l = v.Select(x => x.Split('.')[0]).ToList();
        return l.Count > 2
            ? string.Join(", ", l.Take(l.Count - 1)) + " and " + l[^1]
            : string.Join(" and ", l);
    }

    /// <summary>
    /// Re-detects versions and install state on every Refresh, then raises the four plug-in
    /// properties itself, because they are not in Refresh's list of names.
    /// </summary>
    private void RefreshRhino()
    {
        _rhinos = _demo ? ["7.0", "8.0"] : RhinoPlugIn.RhinoVersions();
        var running = _service.RhinoRunning();
        // Counts as added only when every detected version reports the plug-in installed, so
        // finding no versions gives false.
        _rhinoAdded = _demo ? _service.DemoRhinoAdded : _rhinos.Count > 0 && _rhinos.All(RhinoPlugIn.IsInstalled);
        var also = "Drarimex also copies the open model, unsaved work included, and keeps a copy just before heavy commands like Booleans, Make2D and meshing.";
        // The first matching case wins: a connected running instance, then added but a process
        // named Rhino still running without a connection, then added, then not carried, then the
        // offer. All cases give an empty string when no version was found.
        RhinoText = HasRhino
            ? running.FirstOrDefault() is { } connected
                ? "Connected to Rhino " + connected.Rhino + ". " + also
                : _rhinoAdded && Process.GetProcessesByName("Rhino").Length != 0
                    ? "Added. Close Rhino and open it again to finish."
                    : _rhinoAdded
                        ? "Added to Rhino " + Versions(_rhinos) + ". It starts with Rhino. " + also
                        : !_demo && !RhinoPlugIn.IsCarried
                            ? "This copy of Drarimex was built without the Rhino plug-in."
                            : "A small plug-in for Rhino " + Versions(_rhinos) + " lets Drarimex copy work you haven't saved yet, and keep a copy just before heavy commands like Booleans and Make2D. Rhino's Package Manager can remove it."
            : "";
        foreach (var name in new[] { nameof(HasRhino), nameof(CanAddToRhino), nameof(RhinoTitle), nameof(RhinoText) })
            Raise(name);
    }

    /// <summary>
    /// Install receives every detected version and returns the ones it handled, which the message
    /// lists. Only IO and access errors are caught. RefreshRhino runs after either outcome, so the
    /// card shows what is actually installed.
    /// </summary>
    private void AddToRhino()
    {
        if (_demo)
        {
            _service.DemoRhinoAdded = true;
            RefreshRhino();
            Message = "Demo mode: the plug-in is not really added to Rhino.";
            return;
        }
        try
        {
            var done = RhinoPlugIn.Install(_rhinos);
            Error = null;
            Message = "Added to Rhino " + Versions(done) + ". Open Rhino (or close and open it again): the command line says \"Drarimex Save is on\". Type DrarimexCopy in Rhino to test it.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Error = "Could not add the plug-in to Rhino: " + ex.Message;
        }
        RefreshRhino();
    }

    /// <summary>
    /// Must be called on the UI thread. The suggestion scan runs on the thread pool, but its
    /// continuation is scheduled on the captured synchronization context, so the bound Suggestions
    /// collection only changes on that thread. Refresh runs at once without waiting for the scan.
    /// </summary>
    public void Open()
    {
        if (_demo)
        {
            Refresh();
            return;
        }
        Task.Run(SnapshotService.SuggestFolders)
            .ContinueWith(
                t =>
                {
                    Suggestions.Clear();
                    // A faulted or cancelled scan leaves Suggestions empty, but it still sets
                    // _looked, so the empty-state hint can show.
                    if (t.IsCompletedSuccessfully)
                        foreach (var folder in t.Result.Where(f => !Settings.Folders.Any(x => IsInside(f, x))))
                            Suggestions.Add(new FolderItem(folder, "ADD", () => AddPath(folder)));
                    _looked = true;
                    Raise(nameof(HasSuggestions));
                    Raise(nameof(NoSuggestions));
                },
                TaskScheduler.FromCurrentSynchronizationContext()
            );
        Refresh();
    }

    private void Refresh()
    {
        Folders.Clear();
        foreach (var folder in Settings.Folders)
            Folders.Add(new(folder, "REMOVE", () =>
                _service.Update(Settings with { Folders = Settings.Folders.Where(x => x != folder).ToList() })));
        Raise(nameof(NoSuggestions));

        AutoFiles.Clear();
        foreach (var file in Settings.AutoSaveFiles)
            AutoFiles.Add(new(file, "REMOVE", () =>
                _service.Update(Settings with { AutoSaveFiles = Settings.AutoSaveFiles.Where(x => x != file).ToList() })));
        foreach (var item in Intervals) item.Refresh();
        RefreshRhino();

        // The store list is read once and used for both the rows and the totals, so the counts in
        // Summary match the rows shown.
        var held = _service.Store.List();
        Files.Clear();
        foreach (var file in held)
            Files.Add(new(file, Restore, Forget, _demo));

        var size = held.Sum(f => f.Size);
        var copies = held.Sum(f => f.Versions.Count);
        // Off takes precedence. Being on with no folders and Everywhere off is reported
        // separately, because nothing would be copied in that state.
        Summary = !Settings.Enabled
            ? "Off. No copies are being saved."
            : Settings.Folders.Count == 0 && !Settings.Everywhere
                ? "On, but nothing is chosen yet. Turn on All my projects, or add a folder."
                : $"On. {copies} copies of {Format.Count(held.Count).ToLowerInvariant()} files, using {Format.Bytes(size)}.";

        foreach (var name in new[] { nameof(Enabled), nameof(Everywhere), nameof(OnlyMine), nameof(FoldersHeading),
            nameof(EverywhereText), nameof(NoSuggestions), nameof(HasFolders), nameof(HasFiles), nameof(RootText),
            nameof(BudgetText), nameof(Summary), nameof(HasAutoFiles), nameof(IntervalMinutes), nameof(CrashGuard),
            nameof(AutoSummary), nameof(GuardText) })
            Raise(name);
        // The command buttons have can-execute conditions that depend on settings, and WPF
        // re-checks them only when asked, so this call makes the space buttons update after a
        // budget step.
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Sends the file's whole copy folder to the recycle bin. With OnlyErrorDialogs, cancelling in
    /// an error dialog raises OperationCanceledException, which is caught with the IO errors. This
    /// method calls Refresh itself instead of waiting for the service's Changed event, so the row
    /// list updates after either outcome.
    /// </summary>
    private void Forget(SnapshotFile file)
    {
        if (_demo)
        {
            Message = "Demo mode: copies are not deleted.";
            return;
        }
        try
        {
            Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(
                file.Folder,
                Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
            Message = "Deleted the copies of " + file.Name + ". Your file itself is untouched.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            Error = "Could not delete the copies of " + file.Name + ": " + ex.Message;
        }
        Refresh();
    }

    private void AddFiles()
    {
        if (_demo)
        {
            Message = "Demo mode: files are not added.";
            return;
        }
        var dialog = new OpenFileDialog
        {
            Title = "Choose the files you're working on",
            Multiselect = true,
        };
        if (dialog.ShowDialog() != true) return;
        // Files inside the snapshot store are dropped, so the copies are never scheduled for
        // copying themselves. The error appears only when every chosen file was such a copy.
        var chosen = dialog.FileNames.Where(f => !IsInside(f, _service.Store.Root)).ToList();
        if (chosen.Count == 0)
        {
            Error = "Those are copies Drarimex made. Choose your own files.";
            return;
        }
        Error = null;
        // Existing entries keep their place, and new ones are appended. Paths that differ only in
        // case count as duplicates.
        _service.Update(Settings with { AutoSaveFiles = Settings.AutoSaveFiles.Concat(chosen).Distinct(StringComparer.OrdinalIgnoreCase).ToList() });
        Message = $"Copying {(chosen.Count == 1 ? Path.GetFileName(chosen[0]) : $"{chosen.Count} files")} every {IntervalText(IntervalMinutes)} while {(chosen.Count == 1 ? "it changes" : "they change")}.";
    }

    private void AddFolder()
    {
        if (_demo)
        {
            Message = "Demo mode: folders are not added.";
            return;
        }
        var dialog = new OpenFolderDialog { Title = "Choose a folder you keep projects in" };
        if (dialog.ShowDialog() == true)
            AddPath(dialog.FolderName);
    }

    /// <summary>
    /// A new folder replaces any watched folders inside it: if D:\Work\A is watched and D:\Work is
    /// added, only D:\Work remains. Adding a folder also turns copying on. Suggestions under the
    /// new folder are removed here, because Refresh does not rebuild Suggestions.
    /// </summary>
    private void AddPath(string folder)
    {
        var problem = Problem(folder);
        if (problem is not null)
        {
            Error = problem;
            return;
        }
        Error = null;
        _service.Update(Settings with
        {
            Enabled = true,
            Folders = Settings.Folders.Where(x => !IsInside(x, folder)).Append(folder).ToList(),
        });
        Message = "Watching " + folder + ". Files saved there in the last three days are being copied now.";

        foreach (var s in Suggestions.Where(s => IsInside(s.Path, folder)).ToList())
            Suggestions.Remove(s);
        Raise(nameof(HasSuggestions));
        Raise(nameof(NoSuggestions));
    }

    /// <summary>
    /// Returns the first problem found, or null when the folder may be watched. The drive and
    /// profile checks reject only an exact match, so subfolders of the profile pass. Windows and
    /// Program Files folders are rejected with everything inside them.
    /// </summary>
    private string? Problem(string folder)
    {
        // Trimming makes "D:\Work\" and "D:\Work" compare equal, and it turns a drive root "C:\"
        // into "C:" to match the trimmed system root.
        var full = Path.GetFullPath(folder).TrimEnd('\\');
        var system = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows))?.TrimEnd('\\');
        if (string.Equals(full, system, StringComparison.OrdinalIgnoreCase))
            return "That is the Windows drive. Turn on Wherever I save instead, or choose a project folder.";
        if (string.Equals(full, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).TrimEnd('\\'),
            StringComparison.OrdinalIgnoreCase))
            return "Choose a project folder rather than your whole user folder.";
        foreach (var special in new[]
        {
            Environment.SpecialFolder.Windows,
            Environment.SpecialFolder.ProgramFiles,
            Environment.SpecialFolder.ProgramFilesX86,
        })
            if (IsInside(full, Environment.GetFolderPath(special)))
                return "Choose a folder of your own projects, not a program or Windows folder.";
        // Checked in both directions, so neither a folder inside the store nor a folder that
        // contains the store can be watched.
        if (IsInside(full, _service.Store.Root) || IsInside(_service.Store.Root, full))
            return "That folder holds the snapshots themselves. Choose another.";
        // A folder equal to one already watched also matches, because IsInside counts a path as
        // inside itself.
        if (Settings.Folders.Any(x => IsInside(full, x)))
            return "That folder is already watched.";
        return null;
    }

    /// <summary>
    /// A backslash is appended to both paths, so "D:\Work2" is not taken as inside "D:\Work",
    /// because "D:\Work2\" does not start with "D:\Work\". Equal paths return true, and the
    /// comparison ignores case.
    /// </summary>
    internal static bool IsInside(string path, string folder)
    {
        var full = Path.GetFullPath(path).TrimEnd('\\') + '\\';
        var parent = Path.GetFullPath(folder).TrimEnd('\\') + '\\';
        return full.StartsWith(parent, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Rejects a location inside any watched folder. The store goes into a fixed subfolder beneath
    /// the chosen folder. Only the setting changes, so existing copies are not moved.
    /// </summary>
    private void ChangeRoot()
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Choose where snapshots are kept (another drive is safest)",
        };
        if (dialog.ShowDialog() != true) return;
        if (Settings.Folders.Any(f => IsInside(dialog.FolderName, f)))
        {
            Error = "Keep snapshots outside the folders being watched.";
            return;
        }
        Error = null;
        _service.Update(Settings with { Root = Path.Combine(dialog.FolderName, "Drarimex Snapshots") });
        Message = "New snapshots go to the new place. Earlier ones stay where they were.";
    }

    /// <summary>
    /// A budget not on the ladder is treated as the third entry (25) before stepping, so 30 with +1
    /// becomes 50. The clamp keeps 500 with +1 at 500.
    /// </summary>
    private void StepBudget(int step)
    {
        var index = Array.IndexOf(Budgets, Settings.BudgetGb);
        if (index < 0)
            index = 2;
        _service.Update(Settings with { BudgetGb = Budgets[Math.Clamp(index + step, 0, Budgets.Length - 1)] });
    }

    private void Restore(SnapshotFile file, SnapshotVersion version)
    {
        if (_demo)
        {
            Message = $"Demo mode: would put {file.Name} from {version.TakenAt:d MMM HH:mm} next to the " +
                "original.";
            return;
        }
        try
        {
            // RestoreCopy returns the path of the new file, which explorer is then asked to select
            // with /select.
            var copy = _service.Store.RestoreCopy(file, version);
            Error = null;
            Message = "Restored as \"" + Path.GetFileName(copy) + "\" next to the original, which is unchanged.";
            Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + copy + "\"") { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Error = "Could not restore it: " + ex.Message;
        }
    }

    /// <summary>
    /// Creates the folder first, so explorer always gets an existing path, even before the first
    /// snapshot has been written.
    /// </summary>
    private static void Open(string folder)
    {
        Directory.CreateDirectory(folder);
        Process.Start(new ProcessStartInfo("explorer.exe", "\"" + folder + "\"") { UseShellExecute = true });
    }
}

/// <summary>
/// The row holds no selection state of its own; it asks the owner. Setting false is ignored, so a
/// radio button clearing itself changes nothing. Setting true writes through the owner and comes
/// back through Update, Refresh and then Refresh on each item.
/// </summary>
public sealed class IntervalItem(int minutes, SnapshotsViewModel owner) : ObservableObject
{
    /// <summary>
    /// 60 is the only value shown in hours, for example "1 HR" and "Every hour". Any other value is
    /// shown in minutes, such as "15 MIN".
    /// </summary>
    public string Label { get; } = minutes == 60 ? "1 HR" : $"{minutes} MIN";
    public string Name { get; } = minutes == 60 ? "Every hour" : $"Every {minutes} minutes";

    public bool IsSelected
    {
        get => owner.IntervalMinutes == minutes;
        set { if (value) owner.IntervalMinutes = minutes; }
    }

    public void Refresh() => Raise(nameof(IsSelected));
}

/// <summary>
/// An immutable row shared by watched folders, auto-save files and suggestions. ActionName joins
/// the lowercased verb with the path, for example "remove D:\Work". The command can always run.
/// </summary>
public sealed class FolderItem(string path, string action, Action run)
{
    public string Path { get; } = path;
    public string Action { get; } = action;
    public string ActionName => Action.ToLowerInvariant() + " " + Path;
    public ICommand Command { get; } = new RelayCommand(run);
}

/// <summary>
/// Formats one tracked file and its versions once, at construction, so the today and yesterday
/// labels are not updated while the row is kept. Refresh builds new rows, which also resets the
/// expand state and the delete confirmation.
/// </summary>
public sealed class SnapshotFileItem : ObservableObject
{
    public SnapshotFileItem(SnapshotFile file, Action<SnapshotFile, SnapshotVersion> restore, Action<SnapshotFile> forget, bool demo)
    {
        Name = file.Name;
        Folder = Path.GetDirectoryName(file.Source) ?? "";
        // Versions[0] is taken as the newest copy, so an empty version list would throw here.
        var newest = file.Versions[0].TakenAt;
        // A copy from today reads like "Last kept 14:05 today", one from yesterday says
        // "yesterday", and an older one shows only day and month.
        Latest = newest.Date == DateTime.Today
            ? $"Last kept {newest:HH:mm} today"
            : newest.Date == DateTime.Today.AddDays(-1)
                ? $"Last kept {newest:HH:mm} yesterday"
                : $"Last kept {newest:d MMM}";
        CountText = $"{file.Versions.Count} {(file.Versions.Count == 1 ? "copy" : "copies")} · {Format.Bytes(file.Size)}";
        Versions = file.Versions.Select(v => new VersionItem(
            v.TakenAt.Date == DateTime.Today
                ? $"Today {v.TakenAt:HH:mm}"
                : v.TakenAt.Date == DateTime.Today.AddDays(-1)
                    ? $"Yesterday {v.TakenAt:HH:mm}"
                    : v.TakenAt.ToString("ddd d MMM · HH:mm"),
            Format.Bytes(v.Size),
            () => restore(file, v),
            $"Restore {Name} from {v.TakenAt:d MMM HH:mm}")).ToList();
        ToggleCommand = new RelayCommand(() => IsExpanded = !IsExpanded);
        OpenFolderCommand = new RelayCommand(() =>
        {
            if (!demo)
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + file.Folder + "\"") { UseShellExecute = true });
        });
        DeleteCommand = new RelayCommand(() =>
        {
            // The first click only arms the row and changes its label, and the second click calls
            // forget. Once armed, the row stays armed until Refresh replaces it.
            if (_confirmDelete)
                forget(file);
            else
            {
                _confirmDelete = true;
                Raise(nameof(DeleteText));
            }
        });
    }

    public string Name { get; }
    public string Folder { get; }
    public string Latest { get; }
    public string CountText { get; }
    public IReadOnlyList<VersionItem> Versions { get; }

    public bool IsExpanded
    {
        get => _expanded;
        set { Set(ref _expanded, value); Raise(nameof(ToggleText)); }
    }
    private bool _expanded;
    public string ToggleText => IsExpanded ? "HIDE COPIES" : "SHOW COPIES";
    public string ToggleName => "Show copies of " + Name;

    public ICommand DeleteCommand { get; }
    public string DeleteText => _confirmDelete ? "CLICK AGAIN TO DELETE" : "DELETE COPIES";
    private bool _confirmDelete;
    public string DeleteName => "Delete copies of " + Name;
    public ICommand ToggleCommand { get; }
    public ICommand OpenFolderCommand { get; }
}
