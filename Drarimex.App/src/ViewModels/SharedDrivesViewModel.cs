/*
 * Finds the network locations this PC uses, times three root listings of each one in parallel with
 * a six-second cap, and turns the results into page rows and a one-line summary. CheckAsync runs
 * the whole flow: Targets picks what to measure, MeasureAsync (or Demo in demo mode) produces a
 * SharedDriveResult for each target, and SharedDriveItem wraps each result for display. The _busy
 * flag is shared with the command's can-execute check, so a second check cannot start while one is
 * running.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Drarimex.App.Platform;
using Drarimex.Core.Network;

namespace Drarimex.App.ViewModels;

/// <summary>
/// The "shared drives" page.
///
/// It checks every drive actually connected to this PC (mapped network
/// drives like P:, and any folder added in Settings that lives on a
/// share) and times how long each one takes to answer, three times over.
/// </summary>
public sealed class SharedDrivesViewModel : ObservableObject
{
    private readonly bool _demo;
    private readonly SnapshotService _snapshots;
    private bool _busy;
    private string _summary = "";

    public ObservableCollection<SharedDriveItem> Drives { get; } = new();

    public SharedDrivesViewModel(bool demo, SnapshotService snapshots)
    {
        _demo = demo;
        _snapshots = snapshots;
        // The command stays disabled while _busy is true, and CheckAsync re-queries it in its
        // finally block so the button enables again.
        CheckCommand = new AsyncCommand(CheckAsync, () => !_busy);
    }

    public string Summary { get => _summary; private set => Set(ref _summary, value); }

    public ICommand CheckCommand { get; }

    /// <summary>
    /// Mapped network drives plus any UNC folder the user has added. Local
    /// folders are skipped.
    /// </summary>
    private List<(string Name, string Path)> Targets()
    {
        if (_demo)
        {
            return new List<(string, string)>
            {
                ("P: cadcam", @"\\demo\cadcam"),
                ("S: renders", @"\\demo\renders"),
            };
        }

        var targets = new List<(string Name, string Path)>();
        foreach (var drive in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Network))
        {
            var label = "";
            // Reading VolumeLabel on an unreachable share can throw IOException, so the label
            // stays empty and the name becomes just "P:".
            try { label = drive.IsReady ? drive.VolumeLabel : ""; } catch (IOException) { }
            // A drive named "P:\" with the label "cad" gives the name "P: cad", while the path
            // keeps the trailing backslash for listing.
            targets.Add(($"{drive.Name.TrimEnd('\\')} {label}".Trim(), drive.Name));
        }

        // Only UNC paths are taken from Settings. For example, \\srv\a\b is dropped when \\srv\a
        // was added before it, and an exact repeat is dropped the same way.
        foreach (var folder in _snapshots.Settings.Folders
                     .Where(f => f.StartsWith(@"\\", StringComparison.Ordinal)))
        {
            // Skip a folder that an earlier target already covers: the same folder or one inside it,
            // so \\nas\proj doesn't hide \\nas\projects.
            if (targets.Any(t => SnapshotsViewModel.IsInside(folder, t.Path)))
                continue;
            targets.Add((folder, folder));
        }

        return targets;
    }

    public async Task CheckAsync()
    {
        // This also blocks re-entry when the method is called directly rather than through the
        // command.
        if (_busy) return;
        _busy = true;
        Summary = "Checking…";
        try
        {
            // All targets are measured at once, and Task.WhenAll returns the results in the order
            // Targets gave them, so the rows keep that order.
            var results = await Task.WhenAll(Targets().Select(t =>
                _demo
                    ? Task.FromResult(Demo(t.Name, t.Path))
                    : MeasureAsync(t.Name, t.Path)));

            // The old rows are cleared only after every measurement finishes, so the previous
            // results stay visible during a check.
            Drives.Clear();
            foreach (var r in results) Drives.Add(new SharedDriveItem(r));

            // An empty result set, all drives Fast or Fine, and any other mix each get their own
            // message.
            Summary = results.Length == 0
                ? "No shared drives are connected to this PC. " +
                  @"Mapped network drives (such as P:) show up here."
                : results.All(r => r.Speed is DriveSpeed.Fast or DriveSpeed.Fine)
                    ? "Every shared drive is answering normally. " +
                      "If an app is slow, the cause is on this PC, not the network."
                    : "One or more shared drives are slow or unreachable right now.";
        }
        finally
        {
            _busy = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>Demo timings: a fast share and one that takes hundreds of milliseconds.</summary>
    private static SharedDriveResult Demo(string name, string path) => name.StartsWith("P:")
        ? new SharedDriveResult(name, path, new[]
            { TimeSpan.FromMilliseconds(38), TimeSpan.FromMilliseconds(41), TimeSpan.FromMilliseconds(52) }, true)
        : new SharedDriveResult(name, path, new[]
            { TimeSpan.FromMilliseconds(640), TimeSpan.FromMilliseconds(910), TimeSpan.FromMilliseconds(720) }, true);

    /// <summary>
    /// Three timed listings of the drive's root folder.
    ///
    /// The whole measurement runs off the UI thread and the whole thing is
    /// bounded, so a share that does not answer cannot hang the window.
    /// </summary>
    private static async Task<SharedDriveResult> MeasureAsync(string name, string path)
    {
        var work = Task.Run(() =>
        {
            var times = new List<TimeSpan>();
            for (var i = 0; i < 3; i++)
            {
                var sw = Stopwatch.StartNew();
                try
                {
                    // Take(200) caps the work on very large folders, and Count forces the lazy
                    // enumeration to actually run.
                    _ = Directory.EnumerateFileSystemEntries(path).Take(200).Count();
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // A failed listing keeps the timings gathered so far; a failure on the third
                    // pass returns two times.
                    return new SharedDriveResult(name, path, times, false);
                }
                times.Add(sw.Elapsed);
            }
            return new SharedDriveResult(name, path, times, true);
        });

        // Task.WhenAny does not cancel the listing, so after six seconds the result is marked
        // failed with no times while the background work may keep running.
        return await Task.WhenAny(work, Task.Delay(TimeSpan.FromSeconds(6))) == work
            ? await work
            : new SharedDriveResult(name, path, Array.Empty<TimeSpan>(), false);
    }
}

/// <summary>One row on the shared drives page.</summary>
public sealed record SharedDriveItem(SharedDriveResult Result)
{
    public string Name => Result.Name;
    public string Verdict => Result.Verdict;
    /// <summary>
    /// A null Typical shows nothing; 38.4 ms shows as "38 ms to list a folder".
    /// </summary>
    public string Time => Result.Typical is { } t ? $"{t.TotalMilliseconds:0} ms to list a folder" : "";
    public string Advice => Result.Advice;
    /// <summary>
    /// This uses the same Fast or Fine rule as the summary.
    /// </summary>
    public bool IsGood => Result.Speed is DriveSpeed.Fast or DriveSpeed.Fine;
}
