/*
 * Records describing a home network check: a load test whose added delay feeds a letter grade,
 * per-brand router advice, and a report combining them.
 */
using System;
using System.Collections.Generic;

namespace Drarimex.Core.Network;

/// <summary>The delay and speed measured idle and under load (download and upload).</summary>
public sealed record BusyTest(double IdlePing, double DownloadPing, double UploadPing, double DownloadMbps, double UploadMbps)
{
    /// <summary>
    /// Clamped at zero so a loaded ping below idle counts as no added delay; idle 20 and download
    /// 65 give 45.
    /// </summary>
    public double AddedDown => Math.Max(0, DownloadPing - IdlePing);
    public double AddedUp => Math.Max(0, UploadPing - IdlePing);
    /// <summary>
    /// The worse direction decides the grade, so 45 down and 10 up give 45.
    /// </summary>
    public double Added => Math.Max(AddedDown, AddedUp);
    public string Grade => HomeNetwork.Grade(Added);
    /// <summary>
    /// Only the grades C, D and F count as poor.
    /// </summary>
    public bool Poor => Grade is "C" or "D" or "F";
}

/// <summary>Guidance for one router brand: the keywords that identify it, its app, and advice on channel, QoS and firmware.</summary>
public sealed record RouterGuide(string Brand, string[] Keywords, string App, string Channel, string Qos, string Firmware, bool IspBox = false);

/// <summary>The results of a home network check, put together.</summary>
public sealed record HomeNetworkReport(RouterInfo Router, BusyTest Busy, int? Devices, WifiLink Link, IReadOnlyList<WifiNeighbour> Around);
