/*
 * Runs one ping pass over the built-in region list, then splits the results into the player's own
 * network rows and game-region rows, marking the fastest reachable region. Title, Text and the run
 * button label change only when a run finishes.
 */
using Drarimex.App.Platform;
using Drarimex.Core.Network;
using System.Windows.Input;
using System.Collections.ObjectModel;

namespace Drarimex.App.ViewModels;

/// <summary>
/// Internet latency, to the player's own network first and then to each game region checked, lowest ping first.
/// </summary>
public sealed class PingViewModel : ObservableObject
{
  private readonly INetworkProbe _network;
  private bool _busy, _checked;
  private string _status = "Measures each one ten times, in about five seconds. Close downloads and streams first for a fair reading.";

  public string Title { get; private set; } = "";
  public string Text { get; private set; } = "";
  public ObservableCollection<PingRow> Near { get; } = [];
  public ObservableCollection<PingRow> Regions { get; } = [];

  public PingViewModel(INetworkProbe network)
  {
    _network = network;
    // RunAsync sets _busy, so the command stays disabled while a check runs.
    RunCommand = new AsyncCommand(RunAsync, () => !_busy);
  }

  public ICommand RunCommand { get; }
  public string RunText => _checked ? "CHECK AGAIN" : "CHECK PING";
  public string Status { get => _status; private set => Set(ref _status, value); }
  public bool HasResult => Title.Length > 0;

  private async Task RunAsync()
  {
    _busy = true;
    // The busy flag is a plain field, so the command's can-run state is requeried by hand.
    CommandManager.InvalidateRequerySuggested();
    Status = "Measuring…";
    try
    {
      var results = await _network.PingAsync(PingDiagnosis.Regions);
      // Wifi runs on the thread pool; any non-null result counts as being on Wi-Fi for the
      // diagnosis.
      var onWifi = await Task.Run(_network.Wifi) is not null;
      (Title, Text) = PingDiagnosis.Of(results, onWifi);
      Near.Clear();
      Regions.Clear();
      // Every non-game target is kept, in the order the probe returned them.
      foreach (var r in results.Where(r => r.Target.Kind != PingKind.Region))
      { Near.Add(new PingRow(r, false)); }
      // MinBy gives null when no region was reached, and then no row is marked best.
      var best = results.Where(r => r.Target.Kind == PingKind.Region && r.Reached).MinBy(r => r.Ping);
      // Unreached regions sort last. Example: 30 ms reached, 110 ms reached and one unreached give
      // rows in that order, with the 30 ms row best.
      foreach (var r in results.Where(r => r.Target.Kind == PingKind.Region).OrderBy(r => r.Reached ? r.Ping : double.MaxValue))
      { Regions.Add(new PingRow(r, r == best)); }
      _checked = true;
      Status = "Ping is the time for a message to get there and back; jitter is how much it jumps between messages. "
             + "Lower is better for both.";
    }
    // A failed probe says so, rather than leaving "Measuring…" on screen.
    catch (Exception ex) { Status = "The check stopped: " + ex.Message; }
    finally
    {
      _busy = false;
      // Title and Text have plain setters, so their changes are raised here once, even when the
      // run fails.
      foreach (var p in new[] { nameof(Title), nameof(Text), nameof(HasResult), nameof(RunText) }) { Raise(p); }
      CommandManager.InvalidateRequerySuggested();
    }
  }
}
