/*
 * Declares the whole-network reads: the router's maker and model, the delay with the line quiet and
 * busy, and the devices sharing the network. Each may come back null when it can't be measured.
 */
using Drarimex.Core.Network;

namespace Drarimex.App.Platform;

/// <summary>The home network beyond this PC: the router, its line under load and who else is on it.</summary>
public interface IHomeNetwork
{
    Task<RouterInfo?> RouterAsync(CancellationToken ct = default);
    Task<BusyTest?> BusyAsync(IProgress<string> stage, CancellationToken ct = default);
    Task<int?> DevicesAsync(CancellationToken ct = default);
}
