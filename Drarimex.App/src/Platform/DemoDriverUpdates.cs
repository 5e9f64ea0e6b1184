/*
 * Serves a fixed in-memory list of fake driver updates behind the driver-update interface.
 * Searching waits briefly and returns the entries still in the list, in the order
 * DriverUpdate.Ordered gives. Installing waits, removes the chosen entries and reports their
 * titles as installed, so later searches in the same run offer only what is left.
 */
namespace Drarimex.App.Platform;

using Drarimex.Core.Drivers;

/// <summary>Three made-up driver updates, for showing the update flow without a real update search.</summary>
public sealed class DemoDriverUpdates : IDriverUpdates
{
	/// <summary>
	/// Mutable: InstallAsync removes entries, so the list shrinks for the life of this instance.
	/// </summary>
	private readonly List<DriverUpdate> _offered =
	[
		new("demo-realtek", "Realtek Semiconductor Corp. - Net - 10.68.815.2024",
			"Net", "Realtek Semiconductor Corp.", "Realtek Gaming 2.5GbE Family Controller",
			new DateTime(2024, 8, 15), 4_200_000),
		new("demo-amd-chipset", "Advanced Micro Devices, Inc. - System - 6.10.17.152",
			"System", "Advanced Micro Devices, Inc.", "AMD SMBus", new DateTime(2024, 10, 17), 1_100_000),
		new("demo-bt", "Intel(R) Wireless Bluetooth(R) - Bluetooth - 23.60.5.10",
			"Bluetooth", "Intel Corporation", "Intel(R) Wireless Bluetooth(R)", new DateTime(2024, 7, 2), 12_800_000)
	];

	public async Task<IReadOnlyList<DriverUpdate>> SearchAsync(CancellationToken ct = default)
	{
		await Task.Delay(1500, ct);
		return DriverUpdate.Ordered(_offered);
	}

	public async Task<DriverInstallResult> InstallAsync(IReadOnlyList<string> ids)
	{
		await Task.Delay(2000);
		// Ids that match no entry are ignored, so an empty or unknown id list still reports
		// success with nothing installed.
		List<DriverUpdate> done = [.. _offered.Where(u => ids.Contains(u.Id))];
		_offered.RemoveAll(done.Contains);
		return new DriverInstallResult
		{
			Installed = [.. done.Select(u => u.Title)],
			RestartNeeded = false,
			RestorePointMade = true
		};
	}
}
