/*
 * Stands in for the real network probe with fixed router, load and device answers. Each call waits
 * briefly, and the busy test reports the same three stages in order, so callers see the timing and
 * progress of a slow check and can cancel it.
 */
using Drarimex.Core.Network;

namespace Drarimex.App.Platform;

/// <summary>A home network with fixed answers and short delays.</summary>
public sealed class DemoHomeNetwork : IHomeNetwork
{
  public async Task<RouterInfo?> RouterAsync(CancellationToken ct = default)
  {
    await Task.Delay(600, ct);
    return new RouterInfo(Address: "192.168.1.1", Maker: "TP-Link", Model: "Archer AX55");
  }

  public async Task<BusyTest?> BusyAsync(IProgress<string> stage, CancellationToken ct = default)
  {
    stage.Report("Measuring the delay with the line quiet…");
    await Task.Delay(700, ct);
    stage.Report("Filling the line with a download…");
    await Task.Delay(700, ct);
    stage.Report("Filling the line with an upload…");
    await Task.Delay(700, ct);
    // The quiet delay is 14 ms, rising to 182 and 96 under download and upload load.
    return new BusyTest(
      IdlePing: 14, DownloadPing: 182, UploadPing: 96, DownloadMbps: 312, UploadMbps: 38);
  }

  public async Task<int?> DevicesAsync(CancellationToken ct = default)
  {
    await Task.Delay(400, ct);
    return 14;
  }
}
