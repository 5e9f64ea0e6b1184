namespace Drarimex.Core.Network;

/// <summary>The network this PC is joined to.</summary>
/// <param name="Ssid">Network name.</param>
/// <param name="FrequencyMhz">Centre frequency; determines band and channel.</param>
/// <param name="SignalPercent">Signal strength as Windows reports it, 0 to 100.</param>
/// <param name="RxMbps">Negotiated receive rate in Mbps.</param>
/// <param name="TxMbps">Negotiated transmit rate in Mbps.</param>
/// <param name="Standard">PHY type, for example 802.11ax.</param>
public sealed record WifiLink(string Ssid, int FrequencyMhz, int SignalPercent, double RxMbps, double TxMbps, string Standard)
{
    /// <summary>The band the frequency falls in.</summary>
    public WifiBand Band => Wifi.BandOf(FrequencyMhz);

    /// <summary>The channel number, or 0 if it is none we recognise.</summary>
    public int Channel => Wifi.ChannelOf(FrequencyMhz);
}

/// <summary>A network in range that is not ours.</summary>
/// <param name="Ssid">Network name.</param>
/// <param name="FrequencyMhz">Centre frequency, determines band and channel.</param>
/// <param name="SignalPercent">Signal strength as Windows reports it, 0 to 100.</param>
public sealed record WifiNeighbour(string Ssid, int FrequencyMhz, int SignalPercent)
{
    /// <summary>The band the frequency falls in.</summary>
    public WifiBand Band => Wifi.BandOf(FrequencyMhz);

    /// <summary>The channel number, or 0 if it is none we recognise.</summary>
    public int Channel => Wifi.ChannelOf(FrequencyMhz);
}
