/*
 * Answers three questions about the home network: who made the router, how much ping delay grows
 * when the line is saturated, and how many devices share the subnet. RouterAsync first asks the
 * gateway over SSDP for UPnP descriptions and falls back to reading its login page. BusyAsync
 * pings a public host while four parallel HTTP streams download and then upload, all adding to one
 * shared byte counter. DevicesAsync pings every address of a small subnet so the OS neighbour
 * cache fills, then reads that cache through iphlpapi. The two static HttpClients are shared by
 * every call, and the load counter is only touched through Interlocked.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Drarimex.Core.Network;

namespace Drarimex.App.Platform;

/// <summary>The home network as this machine sees it: the router, how its line behaves when it is busy, and who else is on it.</summary>
public sealed class WindowsHomeNetwork : IHomeNetwork
{
  /// <summary>
  /// Used only for the gateway's own pages. Redirects are not followed and no proxy is used, so
  /// each request goes straight to the LAN address, and the 3-second timeout keeps a silent router
  /// from stalling the check.
  /// </summary>
  private static readonly HttpClient Lan = new(new SocketsHttpHandler { AllowAutoRedirect = false, UseProxy = false }) { Timeout = TimeSpan.FromSeconds(3) };
  /// <summary>
  /// Load streams run until their token is cancelled, so this client has no timeout of its own; its
  /// user agent is set once here.
  /// </summary>
  private static readonly HttpClient Web = MakeWeb();
  private const string PingHost = "1.1.1.1";
  private static readonly TimeSpan LoadTime = TimeSpan.FromSeconds(7);
  /// <summary>
  /// One 2 MiB body shared by every upload stream; it is only read, never written.
  /// </summary>
  private static readonly byte[] Chunk = new byte[2 * 1024 * 1024];

  private static HttpClient MakeWeb() { var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan }; http.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64) Drarimex"); return http; }

  /// <summary>The gateway's maker and model, from its UPnP description or, failing that, its login page. <c>null</c> when there is no gateway.</summary>
  public async Task<RouterInfo?> RouterAsync(CancellationToken ct = default)
  {
    var gw = WindowsNetworkProbe.Gateway();
    if (gw is null) return null;

    string? maker = null;
    string? model = null;
    // Description addresses are tried in discovery order; the first one that yields a maker or
    // model wins, and an unreachable or slow one is skipped.
    foreach (var description in await DiscoverAsync(gw, ct))
    {
      try
      {
        (maker, model) = HomeNetwork.ParseDescription(await Lan.GetStringAsync(description, ct));
        if (maker is not null || model is not null) break;
      }
      // A time-out moves on; the caller's cancellation ends the check.
      catch (Exception e) when ((e is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
      {
      }
    }

    // The login page is read only when no description gave either name.
    if (maker is null && model is null) (maker, model) = await LoginPageAsync(gw, ct);
    return new RouterInfo(gw.ToString(), maker, model);
  }

  private static async Task<(string? Maker, string? Model)> LoginPageAsync(IPAddress gateway, CancellationToken ct)
  {
    string host = gateway.ToString();
    var clues = new List<string>();
    using var handler = new SocketsHttpHandler { AllowAutoRedirect = false, UseProxy = false };
    // The certificate's subject and issuer are added to the clues used later to identify the
    // brand.
    handler.SslOptions.RemoteCertificateValidationCallback = (_, cert, _, _) =>
    {
      if (cert is not null)
      {
        clues.Add(cert.Subject);
        clues.Add(cert.Issuer);
      }
      return true;
    };
    using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(4) };

    string? html = null;
    // Both schemes start at the root. At most four requests are made in total, redirects included,
    // so a redirect loop ends after four tries.
    Queue<Uri> queue = new([new Uri("http://" + host + "/"), new Uri("https://" + host + "/")]);
    int tries = 0;
    while (queue.Count > 0 && tries < 4)
    {
      var url = queue.Dequeue();
      try
      {
        using var response = await http.GetAsync(url, ct);
        // Server and WWW-Authenticate headers often name the vendor, so they are collected whether
        // or not a body follows.
        clues.AddRange(response.Headers.Server.Select(v => v.ToString()));
        clues.AddRange(response.Headers.WwwAuthenticate.Select(v => v.ToString()));

        if (response.Headers.Location is { } location)
        {
          var next = location.IsAbsoluteUri ? location : new Uri(url, location);
          // A redirect that stays on the gateway over http or https goes to the front of the
          // queue, so it is followed before the other scheme's root; redirects to other hosts are
          // dropped.
          if (next.Host == host && next.Scheme is "http" or "https") queue = new([next, .. queue]);
        }
        else
        {
          var text = await response.Content.ReadAsStringAsync(ct);
          // Only the first 60000 characters are kept and passed on.
          html = text.Length > 60000 ? text[..60000] : text;
          var brand = HomeNetwork.BrandIn(html, clues);
          // A maker found here ends the search at once; otherwise the next address is tried.
          if (brand.Maker is not null) return brand;
        }
      }
      catch (Exception e) when ((e is HttpRequestException or TaskCanceledException or InvalidOperationException or IOException) && !ct.IsCancellationRequested)
      {
      }
      tries++;
    }

    // After all tries, the last body read (null if none was) and every clue gathered are used for
    // a final guess.
    return HomeNetwork.BrandIn(html, clues);
  }

  /// <summary>SSDP search for the gateway's device description; only plain HTTP addresses on the gateway itself are kept.</summary>
  private static async Task<List<Uri>> DiscoverAsync(IPAddress gateway, CancellationToken ct)
  {
    var found = new List<Uri>();
    try
    {
      using var udp = new UdpClient(AddressFamily.InterNetwork);
      // Binding to an ephemeral port before sending lets unicast replies come back to this same
      // socket.
      udp.Client.Bind(new IPEndPoint(IPAddress.Any, 0));
      var target = new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900);
      foreach (var searchTarget in new[] { "urn:schemas-upnp-org:device:InternetGatewayDevice:1", "upnp:rootdevice" })
      {
        // MX: 2 lets devices delay their reply by up to two seconds, which the 2.5-second receive
        // window below covers. Two searches go out: one for the gateway device type and one for
        // any root device.
        var message = Encoding.ASCII.GetBytes("M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nMAN: \"ssdp:discover\"\r\nMX: 2\r\nST: " + searchTarget + "\r\n\r\n");
        await udp.SendAsync(message, target, ct);
      }

      using var window = CancellationTokenSource.CreateLinkedTokenSource(ct);
      // Either the caller's token or the 2.5-second window ends the listen; the resulting
      // OperationCanceledException is the loop's normal exit.
      window.CancelAfter(2500);
      while (true)
      {
        UdpReceiveResult reply;
        try
        {
          reply = await udp.ReceiveAsync(window.Token);
        }
        catch (OperationCanceledException)
        {
          break;
        }

        // Other devices answer the multicast too; only replies sent from the gateway's own address
        // are kept.
        if (!reply.RemoteEndPoint.Address.Equals(gateway)) continue;
        var line = Encoding.ASCII.GetString(reply.Buffer).Split("\r\n").FirstOrDefault(l => l.StartsWith("LOCATION:", StringComparison.OrdinalIgnoreCase));
        if (line is null) continue;
        // 9 is the length of "LOCATION:", so the rest of the header line is the address.
        if (!Uri.TryCreate(line.Substring(9).Trim(), UriKind.Absolute, out var location)) continue;
        if (location.Scheme != Uri.UriSchemeHttp || location.Host != gateway.ToString()) continue;
        // Both search targets may return the same address, so duplicates are dropped.
        if (!found.Contains(location)) found.Add(location);
      }
    }
    catch (SocketException)
    {
    }
    // A socket error keeps whatever was found so far, possibly nothing, and the caller then moves
    // on to the login page.
    return found;
  }

  /// <summary>Delay with the line quiet, then while it is filled with a download and with an upload. <c>null</c> when too few pings came back.</summary>
  public async Task<BusyTest?> BusyAsync(IProgress<string> stage, CancellationToken ct = default)
  {
    stage.Report("Measuring the delay with the line quiet…");
    var idle = await PingsAsync(TimeSpan.FromSeconds(3), ct);
    // Fewer than three idle replies in three seconds means the delay can't be measured at all.
    if (idle.Count < 3) return null;

    stage.Report("Filling the line with a download…");
    var (down, downMbps) = await UnderLoadAsync(Download, ct);

    stage.Report("Filling the line with an upload…");
    var (up, upMbps) = await UnderLoadAsync(Upload, ct);

    // The test is abandoned only when both loaded phases gave fewer than three replies. A phase
    // with no replies at all reports the idle median instead of its own.
    if (down.Count < 3 && up.Count < 3) return null;

    return new BusyTest(
      Median(idle),
      down.Count > 0 ? Median(down) : Median(idle),
      up.Count > 0 ? Median(up) : Median(idle),
      downMbps,
      upMbps);
  }

  private static async Task<(List<double> Pings, double Mbps)> UnderLoadAsync(Func<long[], int, CancellationToken, Task> load, CancellationToken ct)
  {
    // Cancelling this linked source stops only this phase's four load streams, not the caller's
    // work.
    using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
    var bytes = new long[1];
    var sw = Stopwatch.StartNew();
    // The four streams share one counter cell, bytes[0], and update it with Interlocked.Add.
    var streams = Enumerable.Range(0, 4).Select(i => load(bytes, i, stop.Token)).ToList();

    // The first 1.5 seconds let the streams ramp up; pings then run for the rest of the 7-second
    // load time, which is 5.5 seconds.
    await Task.Delay(1500, ct);
    var pings = await PingsAsync(LoadTime - TimeSpan.FromSeconds(1.5), ct);
    // Elapsed time and bytes are read before the streams are stopped, so the rate covers the whole
    // period, ramp-up included.
    double seconds = sw.Elapsed.TotalSeconds;
    long moved = Interlocked.Read(ref bytes[0]);

    stop.Cancel();
    try
    {
      // Awaiting the stopped streams ensures none still touches the counter after this method
      // returns; their cancellation errors are expected.
      await Task.WhenAll(streams);
    }
    catch (Exception e) when (e is OperationCanceledException or HttpRequestException or IOException)
    {
    }

    // Bytes become megabits per second. For example, 87,500,000 bytes over 7 seconds is
    // 700,000,000 bits / 7 = 100 Mbps.
    return (pings, seconds > 0 ? moved * 8L / seconds / 1e6 : 0);
  }

  private static async Task Download(long[] bytes, int stream, CancellationToken ct)
  {
    var buffer = new byte[65536];
    while (!ct.IsCancellationRequested)
    {
      try
      {
        // Each request asks for 25,000,000 bytes and returns once headers arrive, so the body is
        // counted chunk by chunk as it streams. When one request finishes, the loop starts
        // another.
        using var response = await Web.GetAsync("https://speed.cloudflare.com/__down?bytes=25000000", HttpCompletionOption.ResponseHeadersRead, ct);
        await using var body = await response.Content.ReadAsStreamAsync(ct);
        int read;
        while ((read = await body.ReadAsync(buffer, ct)) > 0)
          Interlocked.Add(ref bytes[0], read);
      }
      catch (Exception e) when ((e is HttpRequestException or IOException) && !ct.IsCancellationRequested)
      {
        // A failed request is retried after 300 ms while the phase is still running; after
        // cancellation the exception propagates instead.
        await Task.Delay(300, ct);
      }
    }
  }

  private static async Task Upload(long[] bytes, int stream, CancellationToken ct)
  {
    while (!ct.IsCancellationRequested)
    {
      try
      {
        // A fresh content object wraps the shared chunk for each request and counts bytes as they
        // are written, not when the request completes.
        using var content = new CountingContent(Chunk, bytes);
        using var response = await Web.PostAsync("https://speed.cloudflare.com/__up", content, ct);
      }
      catch (Exception e) when ((e is HttpRequestException or IOException) && !ct.IsCancellationRequested)
      {
        await Task.Delay(300, ct);
      }
    }
  }

  private static async Task<List<double>> PingsAsync(TimeSpan duration, CancellationToken ct)
  {
    var list = new List<double>();
    using var ping = new Ping();
    var sw = Stopwatch.StartNew();
    while (sw.Elapsed < duration)
    {
      try
      {
        // The ping has a 1500 ms timeout and does not take the caller's token, so a cancelled loop
        // ends at the next delay.
        var reply = await ping.SendPingAsync(PingHost, 1500);
        // Replies under a millisecond report zero, so each time is floored at 0.5 ms. Failed
        // replies are not counted.
        if (reply.Status == IPStatus.Success) list.Add(Math.Max(0.5, reply.RoundtripTime));
      }
      catch (PingException)
      {
      }
      // This paces roughly one ping every 200 ms plus the reply time; the delay throws once ct is
      // cancelled.
      await Task.Delay(200, ct);
    }
    return list;
  }

  private static double Median(List<double> values)
  {
    var sorted = values.OrderBy(x => x).ToList();
    // An odd count gives the middle value, and an even count averages the two middle ones; for
    // example, 10, 20, 30, 40 gives 25. Callers only pass non-empty lists.
    return sorted.Count % 2 == 1
      ? sorted[sorted.Count / 2]
      : (sorted[sorted.Count / 2 - 1] + sorted[sorted.Count / 2]) / 2;
  }

  /// <summary>Devices on this machine's own subnet, this machine included: a ping sweep on a subnet of /22 or smaller, then the neighbour cache. <c>null</c> when there is no gateway or no IPv4 address towards it.</summary>
  public async Task<int?> DevicesAsync(CancellationToken ct = default)
  {
    var gw = WindowsNetworkProbe.Gateway();
    if (gw is null) return null;

    // Takes the first IPv4 address on any active interface whose gateway list contains the default
    // gateway, so the count covers the subnet that leads to the router.
    var mine = NetworkInterface.GetAllNetworkInterfaces()
      .Where(n => n.OperationalStatus == OperationalStatus.Up && n.GetIPProperties().GatewayAddresses.Any(g => g.Address.Equals(gw)))
      .SelectMany(n => n.GetIPProperties().UnicastAddresses)
      .FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
    if (mine is null) return null;

    int prefix = mine.PrefixLength;
    uint network = ToUInt(mine.Address) & Mask(prefix);

    // A /22 has at most 1022 host addresses. Larger subnets skip the sweep and rely on whatever
    // the neighbour cache already holds.
    if (prefix >= 22)
    {
      // For /24, Mask is 0xFFFFFF00; its complement is 255, and minus one gives 254 hosts, base+1
      // to base+254. This leaves out the network and broadcast addresses; a /31 or /32 has none
      // to sweep.
      var hosts = Enumerable.Range(1, Math.Max(0, ~(int)Mask(prefix) - 1)).Select(i => FromUInt(network + (uint)i)).ToList();
      using (var gate = new SemaphoreSlim(64))
      {
        // At most 64 pings run at once, each with a 400 ms timeout. Replies are ignored because
        // sending the ping is what makes the OS resolve the address into its neighbour cache.
        await Task.WhenAll(hosts.Select(async h =>
        {
          await gate.WaitAsync(ct);
          try
          {
            using var p = new Ping();
            await p.SendPingAsync(h, 400);
          }
          catch (PingException)
          {
          }
          finally
          {
            gate.Release();
          }
        }));
      }
    }

    var macs = new HashSet<string>();
    foreach (var (address, mac) in Neighbours())
    {
      // An entry counts when it lies in this subnet, is neither the gateway nor this machine, and
      // has a usable MAC. The set counts a MAC seen at several addresses once.
      if ((ToUInt(address) & Mask(prefix)) == network && !address.Equals(gw) && !address.Equals(mine.Address) && IsDevice(mac))
        macs.Add(mac);
    }
    // The extra one is this machine.
    return macs.Count + 1;
  }

  /// <summary>
  /// Accepts a 6-byte MAC as 12 hex digits, excluding all zeros, broadcast, and IPv4 multicast MACs
  /// starting 01-00-5E.
  /// </summary>
  private static bool IsDevice(string mac) =>
    mac.Length == 12 && mac != "000000000000" && mac != "FFFFFFFFFFFF" && !mac.StartsWith("01005E", StringComparison.Ordinal);

  /// <summary>
  /// C# masks a uint shift count to five bits, so a shift by 32 would leave the value unchanged;
  /// prefix 0 therefore needs its own case. For example, /22 gives 0xFFFFFC00.
  /// </summary>
  private static uint Mask(int prefix) => prefix == 0 ? 0u : uint.MaxValue << (32 - prefix);

  private static uint ToUInt(IPAddress address)
  {
    var b = address.GetAddressBytes();
    return (uint)b[0] << 24 | (uint)b[1] << 16 | (uint)b[2] << 8 | b[3];
  }

  private static IPAddress FromUInt(uint v) { var buf = new byte[4] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v }; return new IPAddress(buf); }

  /// <summary>The neighbour cache, read with GetIpNetTable in iphlpapi.</summary>
  [DllImport("iphlpapi.dll", SetLastError = false)]
  private static extern int GetIpNetTable(nint table, ref int size, bool order);

  /// <summary>Every dynamic or static entry of the neighbour cache, with its MAC as hex.</summary>
  private static List<(IPAddress Address, string Mac)> Neighbours()
  {
    var found = new List<(IPAddress, string)>();
    int size = 0;
    // A first call with no buffer only reports the needed size in bytes.
    GetIpNetTable(0, ref size, false);
    if (size <= 0) return found;

    nint table = Marshal.AllocHGlobal(size);
    try
    {
      if (GetIpNetTable(table, ref size, false) != 0) return found;

      int count = Marshal.ReadInt32(table);
      for (int i = 0; i < count; i++)
      {
        // Rows follow a 4-byte count and are 24 bytes each: interface index, MAC length, 8 MAC
        // bytes, the IPv4 address at offset 16 and the entry type at offset 20.
        nint row = table + 4 + i * 24;
        // The length is clamped to the 8-byte field, so a bad value can't read past the row.
        int length = Math.Clamp(Marshal.ReadInt32(row, 4), 0, 8);
        var mac = new byte[length];
        Marshal.Copy(row + 8, mac, 0, length);
        // The address is read as a raw dword, so its bytes keep their network order, which is the
        // form the IPAddress(long) constructor takes.
        uint address = (uint)Marshal.ReadInt32(row, 16);
        int type = Marshal.ReadInt32(row, 20);
        // Every other entry type is skipped.
        if (type == 3 || type == 4)
          found.Add((new IPAddress(address), Convert.ToHexString(mac)));
      }
    }
    finally
    {
      // Freed on every path, including the early return when the second call fails.
      Marshal.FreeHGlobal(table);
    }
    return found;
  }

  /// <summary>Upload body that counts what it has written into the shared byte counter.</summary>
  private sealed class CountingContent(byte[] data, long[] bytes) : HttpContent
  {
    protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
    {
      // Writes in 64 KiB slices, adding each slice to the shared counter right after writing it,
      // so the load rate reflects bytes actually sent; the 2 MiB chunk takes 32 slices.
      int at = 0;
      while (at < data.Length)
      {
        int n = Math.Min(65536, data.Length - at);
        await stream.WriteAsync(data.AsMemory(at, n));
        Interlocked.Add(ref bytes[0], n);
        at += 65536;
      }
    }

    protected override bool TryComputeLength(out long length)
    {
      // Reporting the length up front lets the request carry a Content-Length instead of using
      // chunked encoding.
      length = data.Length;
      return true;
    }
  }
}
