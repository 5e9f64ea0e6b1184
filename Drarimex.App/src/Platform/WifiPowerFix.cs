/*
 * Sets Wi-Fi power saving to level 0 through the network probe and returns a restore point holding
 * the old level, which the undo later parses and writes back. In both directions a null return
 * from the probe is taken as a refusal and throws.
 */
using Drarimex.Core.Doctor;
using Drarimex.Core.Restore;

namespace Drarimex.App.Platform;

/// <summary>
/// What the Wi-Fi card's "Set it to maximum" does: Maximum performance,
/// and the rollback ladder.
/// </summary>
public sealed class WifiPowerFix : IFixHandler
{
    /// <summary>The one setting the Wi-Fi card can change.</summary>
    public const string Id = "wifi-power-saving";

    static readonly string[] Levels =
    [
        "Maximum performance", "Low power saving", "Medium power saving", "Maximum power saving",
    ];

    public WifiPowerFix(INetworkProbe network) => _network = network;

    public string Action => Id;

    static string Name(int v) => v is >= 0 and <= 3 ? Levels[v] : $"Level {v}";

    public RestorePoint Apply()
    {
        // Example: a previous level of 2 gives the change text "Medium power saving → Maximum
        // performance" and a stored value of "2".
        var was = _network.SetPowerSaving(0) ??
                  throw new InvalidOperationException("Windows didn't let Drarimex change the Wi-Fi power setting.");
        return new RestorePoint
        {
            Action = Id,
            Title = "Wi-Fi power saving",
            Change = $"Plugged in: {Name(was)} → {Name(0)}",
            Previous = new Dictionary<string, string> { ["value"] = was.ToString(System.Globalization.CultureInfo.InvariantCulture) },
        };
    }

    public Task<RestorePoint> ApplyAsync(Finding finding, CancellationToken ct = default) =>
        Task.Run(Apply, ct);

    public Task UndoAsync(RestorePoint point, CancellationToken ct = default) => Task.Run(() =>
    {
        // Parsing with the invariant culture matches how Apply wrote the value; a missing key or a
        // non-number throws before the setting is touched.
        if (_network.SetPowerSaving(int.Parse(point.Previous["value"],
                System.Globalization.CultureInfo.InvariantCulture)) is null)
            throw new InvalidOperationException("Windows didn't let Drarimex change the Wi-Fi power setting back.");
    }, ct);

    readonly INetworkProbe _network;
}
