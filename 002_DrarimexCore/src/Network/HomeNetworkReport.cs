/*
 * Records describing a home network check: a load test whose added delay feeds a letter grade,
 * per-brand router advice, and a report combining them.
 */
using System;
using System.Collections.Generic;

namespace Drarimex.Core.Network;

/// <summary>アイドル時と負荷時(ダウンロード・アップロード)の遅延と速度を測った結果。</summary>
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

/// <summary>ルーターのブランドごとの案内(見分けるキーワード、アプリ、チャネル・QoS・ファームウェアの助言)。</summary>
public sealed record RouterGuide(string Brand, string[] Keywords, string App, string Channel, string Qos, string Firmware, bool IspBox = false);

/// <summary>家のネットワークの診断結果をまとめたもの。</summary>
public sealed record HomeNetworkReport(RouterInfo Router, BusyTest Busy, int? Devices, WifiLink Link, IReadOnlyList<WifiNeighbour> Around);
