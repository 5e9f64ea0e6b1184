/*
 * Declares the network probe: region pings run asynchronously and can be cancelled, while the
 * Wi-Fi link, nearby networks and power-saving settings are read synchronously.
 */
using Drarimex.Core.Network;

namespace Drarimex.App.Platform;

/// <summary>Network reads and Wi-Fi settings.</summary>
public interface INetworkProbe
{
    Task<IReadOnlyList<PingResult>> PingAsync(IReadOnlyList<PingTarget> regions, CancellationToken ct = default);
    WifiLink? Wifi();
    IReadOnlyList<WifiNeighbour>? Around();

    bool? PowerSaving();
    int? SetPowerSaving(int value);
    void SteadyWifi(bool on);
}
