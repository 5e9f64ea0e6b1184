/*
 * Finds recent automatic saves and shows each one as a row that can be opened, shown in Explorer
 * or copied. The page fixes its search roots once. In demo mode every root points at the demo
 * folder, which it first seeds with sample files. Otherwise the roots are local and roaming app
 * data, temp and the public documents folder. LoadAsync runs the search on a worker thread and,
 * after the await, rebuilds Items and the summary on the caller's context. Each row turns the
 * expected file, process and permission errors from its actions into its own message.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows.Input;
using Drarimex.App.Platform;
using Drarimex.Core.Recovery;

namespace Drarimex.App.ViewModels;

/// <summary>The Recover page: automatic saves found in the places the usual apps keep them.</summary>
public sealed class RecoverViewModel : ObservableObject
{
    private readonly RecoveryPlaces _places;
    private readonly string _keepFolder;
    private string _summary = "";

    public ObservableCollection<AutosaveItem> Items { get; } = new();

    public RecoverViewModel(bool demo, string demoFolder)
    {
        if (demo)
        {
            // The argument order matches the real roots below: local app data, roaming app data,
            // temp (here a Temp subfolder), then common documents.
            _places = new RecoveryPlaces(demoFolder, demoFolder, Path.Combine(demoFolder, "Temp"), demoFolder);
            _keepFolder = Path.Combine(demoFolder, "Recovered");
            DemoAutosaves(demoFolder);
        }
        else
        {
            _places = RecoveryPlaces.OfThisUser();
            _keepFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Drarimex", "Recovered");
        }
        RefreshCommand = new RelayCommand(_ => _ = LoadAsync());
    }

    public bool HasItems => Items.Count > 0;
    public string Summary { get => _summary; private set => Set(ref _summary, value); }

    public ICommand RefreshCommand { get; }

    public async Task LoadAsync()
    {
        // 14 is the window that the summary text describes as the last two weeks, measured back
        // from the current local time.
        var found = await Task.Run(() => Autosaves.Find(_places, DateTime.Now, 14));
        Items.Clear();
        foreach (var a in found) Items.Add(new AutosaveItem(a, _keepFolder));

        Summary = found.Count == 0
            ? "No automatic saves from the last two weeks. When an app crashes, its last automatic save shows up here."
            : Format.Count(found.Count) + " automatic saves from the last two weeks, newest first. Open one to carry on, or keep a copy before the app replaces it with its next automatic save.";
        // HasItems is computed from Items, so it has to be raised by hand once the collection has
        // been rebuilt.
        Raise(nameof(HasItems));
    }

    /// <summary>Sample autosaves in the folder the app checks, for the demo.</summary>
    private static void DemoAutosaves(string folder)
    {
        void Make(string path, TimeSpan ago)
        {
            var file = Path.Combine(folder, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // Existing sample files are kept and only their write times are reset, so on every run
            // they show as 12 minutes and 3 hours old.
            if (!File.Exists(file)) File.WriteAllText(file, "sample");
            File.SetLastWriteTime(file, DateTime.Now - ago);
        }
        Make(Path.Combine("McNeel", "Rhinoceros", "8.0", "AutoSave", "Pavilion facade.3dm"), TimeSpan.FromMinutes(12));
        Make(Path.Combine("ZBrushData2025", "QuickSave", "QuickSave3.ZPR"), TimeSpan.FromHours(3));
    }
}

/// <summary>One row on the Recover page.</summary>
public sealed class AutosaveItem : ObservableObject
{
    private readonly Autosave _autosave;
    private readonly string _keepFolder;
    private string? _message;

    public AutosaveItem(Autosave autosave, string keepFolder)
    {
        _autosave = autosave;
        _keepFolder = keepFolder;
        OpenCommand = new RelayCommand(_ => Run(() => Process.Start(new ProcessStartInfo(_autosave.Path) { UseShellExecute = true })));
        // The /select, switch opens the containing folder with the file highlighted, and the path
        // is quoted so that spaces survive.
        ShowCommand = new RelayCommand(_ => Run(() => Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + _autosave.Path + "\"") { UseShellExecute = true })));
        KeepCommand = new RelayCommand(_ => Run(Keep));
    }

    public string App => _autosave.App;
    public string Name => _autosave.Name;
    public string When => Format.Ago(_autosave.SavedAt) + " · " + Format.Bytes(_autosave.Bytes);
    public string Folder => Path.GetDirectoryName(_autosave.Path) ?? "";
    public string KeepName => "Keep a copy of " + Name;
    public string OpenName => "Open " + Name;

    public string? Message { get => _message; private set { Set(ref _message, value); Raise(nameof(HasMessage)); } }
    public bool HasMessage => Message is not null;

    public ICommand OpenCommand { get; }
    public ICommand ShowCommand { get; }
    public ICommand KeepCommand { get; }

    /// <summary>Copy the autosave to the recovered folder, keeping both it and the newer autosave the app will write next.</summary>
    private void Keep()
    {
        var dir = Path.Combine(_keepFolder, _autosave.App);
        Directory.CreateDirectory(dir);
        // The save time becomes part of the copy's name, so Scene.3dm turns into "Scene
        // (yyyy-MM-dd HH.mm).3dm". Keeping the same autosave twice overwrites that copy, while
        // saves made at other minutes get their own files.
        var stamp = _autosave.SavedAt.ToString("yyyy-MM-dd HH.mm");
        var name = Path.GetFileNameWithoutExtension(_autosave.Name) + " (" + stamp + ")" + Path.GetExtension(_autosave.Name);
        var target = Path.Combine(dir, name);
        File.Copy(_autosave.Path, target, overwrite: true);
        Message = "Copied to " + target;
    }

    private void Run(Action action)
    {
        // Only these exception types become a row message. Anything else still propagates out of
        // the command.
        try { action(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or InvalidOperationException)
        { Message = ex.Message; }
    }
}
