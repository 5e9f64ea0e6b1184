/*
 * Finds and installs the newest driver for the installed graphics card, split across two
 * processes. CheckAsync matches the card name against the vendor's product catalogue, which comes
 * from a cache of up to a week old or from the network, and then asks the driver service for the
 * release that fits this Windows build. InstallAsync downloads that release into a per-user folder
 * and checks its Authenticode signature through WinTrust and the signer's name. It then relaunches
 * the app elevated with --install-nvidia, and that process runs RunInstaller, which writes
 * progress to a .stage file and the outcome as JSON to a result file; the first process polls the
 * .stage file and reads the result. DemoNvidiaDrivers answers the same interface with fixed data.
 */
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using Drarimex.Core.Drivers;

namespace Drarimex.App.Platform;

/// <summary>
/// Two jobs. Checking asks nvidia.com which driver is newest for the exact card, anonymously.
/// Installing downloads that driver from one of NVIDIA's own servers, checks that NVIDIA signed
/// it, and then runs it from a separate administrator process that reports back through a
/// result file.
/// </summary>
public sealed class WindowsNvidiaDrivers : INvidiaDrivers
{
    /// <summary>
    /// Per-user folder shared by the catalogue cache, the downloads and the log. It is not created
    /// here, so CatalogAsync and InstallAsync create it before they write.
    /// </summary>
    private static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Drarimex");

    private static string CatalogFile => Path.Combine(Folder, "nvidia-catalog.xml");

    /// <summary>
    /// One client for the whole process, shared by the catalogue, driver and download requests.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64) Drarimex");
        return client;
    }

    /// <summary>
    /// fresh=true skips the cache. For example, a cache written 3 days ago is parsed and returned,
    /// while one written 8 days ago, or one that fails to parse as XML, falls through to the
    /// network.
    /// </summary>
    private static async Task<IReadOnlyList<NvidiaProduct>> CatalogAsync(bool fresh, CancellationToken ct)
    {
        // the catalogue barely changes, so it is kept for a week instead of asking every time
        if (!fresh && File.Exists(CatalogFile) &&
            DateTime.UtcNow - File.GetLastWriteTimeUtc(CatalogFile) < TimeSpan.FromDays(7))
        {
            try { return NvidiaCatalog.ParseLookup(await File.ReadAllTextAsync(CatalogFile, ct)); }
            catch (System.Xml.XmlException) { /* corrupt cache: ask the network again */ }
        }
        var xml = await Http.GetStringAsync(NvidiaCatalog.LookupUrl, ct);
        var products = NvidiaCatalog.ParseLookup(xml);
        // Only an answer that parsed to at least one product is cached, so an empty or error reply
        // cannot replace a good cache for a week.
        if (products.Count > 0)
        {
            Directory.CreateDirectory(Folder);
            await File.WriteAllTextAsync(CatalogFile, xml, ct);
        }
        return products;
    }

    public async Task<NvidiaCheck> CheckAsync(string gpuName, string installed, bool studio, CancellationToken ct = default)
    {
        // Only network, timeout, cancellation, JSON, XML and file errors become the problem
        // message; any other exception reaches the caller. A cancelled ct therefore also reads as
        // "didn't answer".
        try
        {
            // Tries the cached catalogue first and, if the card is not in it, asks again with
            // fresh=true. A card newer than the cache is still found, at the cost of one extra
            // catalogue download.
            var product = NvidiaCatalog.Match(await CatalogAsync(false, ct), gpuName)
                       ?? NvidiaCatalog.Match(await CatalogAsync(true, ct), gpuName);
            if (product is null)
                return new NvidiaCheck(installed, null, $"NVIDIA's catalog doesn't list a card called {gpuName}.");

            // NvidiaCatalog.OsId derives the OS id from the Windows build number, and studio
            // selects the driver branch both in the URL and when parsing the reply.
            var info = await Http.GetStringAsync(NvidiaCatalog.DriverUrl(product, NvidiaCatalog.OsId(Environment.OSVersion.Version.Build), studio), ct);
            var release = NvidiaCatalog.ParseDriver(info, studio);
            // Every result passes the installed version through unchanged, and exactly one of
            // release and problem text is set.
            return release is null
                ? new NvidiaCheck(installed, null, "NVIDIA's driver service had no driver for this card and Windows version.")
                : new NvidiaCheck(installed, release, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or System.Xml.XmlException or IOException)
        { return new NvidiaCheck(installed, null, "NVIDIA's driver service didn't answer. Check the internet connection and try again."); }
    }

    /// <summary>
    /// Expected failures come back as results with Ok=false and no version. Only exception kinds
    /// outside the filters below are thrown.
    /// </summary>
    public async Task<NvidiaInstallResult> InstallAsync(NvidiaRelease release, IProgress<double> progress,
        IProgress<string>? stage = null, CancellationToken ct = default)
    {
        // The address is checked before anything touches the disk, so an untrusted URL is never
        // downloaded.
        if (!NvidiaCatalog.IsTrustedDownload(release.Url))
            return new NvidiaInstallResult(false, "The download address isn't one of NVIDIA's own servers, so Drarimex won't use it.", null);

        var folder = Path.Combine(Folder, "Drivers");
        Directory.CreateDirectory(folder);
        // The file name is the URL's last path segment, so a release always maps to the same file,
        // and DownloadAsync can reuse it on a retry.
        var file = Path.Combine(folder, Path.GetFileName(new Uri(release.Url).AbsolutePath));
        // Set once the elevated process runs: from then on, stopping the wait doesn't stop the install.
        var launched = false;

        try
        {
            await DownloadAsync(release.Url, file, progress, ct);

            // The file is deleted so that the size check in DownloadAsync cannot reuse it on the
            // next attempt.
            if (!SignedByNvidia(file))
            {
                File.Delete(file);
                return new NvidiaInstallResult(false, "The downloaded driver isn't signed by NVIDIA, so it was deleted and nothing was installed.", null);
            }

            // A new GUID for each attempt keeps two installs from reading each other's result. The
            // .stage file uses the same name with a suffix.
            var result = Path.Combine(Path.GetTempPath(), $"Drarimex-nvidia-{Guid.NewGuid():N}.json");
            var self = Environment.ProcessPath
                ?? throw new InvalidOperationException("Drarimex's own file wasn't found.");
            // The shell's runas verb is what brings up the elevation prompt. If that prompt is
            // declined, the failure surfaces as a Win32Exception that is handled below.
            var start = new System.Diagnostics.ProcessStartInfo(self)
            { UseShellExecute = true, Verb = "runas", WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden };
            // ArgumentList quotes each item on its own, so paths with spaces arrive intact. A null
            // version is passed as an empty string.
            foreach (var argument in new[] { "--install-nvidia", file, "--version", release.Version ?? "", "--result", result })
                start.ArgumentList.Add(argument);

            using var process = System.Diagnostics.Process.Start(start);
            if (process is null)
                return new NvidiaInstallResult(false, "Windows didn't start the installation.", null);
            launched = true;

            // waits at most 30 minutes, and passes on what the installer process says it is doing
            var started = DateTime.UtcNow;
            // The 30-minute limit only bounds the wait for the elevated process. The caller's ct
            // is separate and governs the polling delay and the file reads.
            using var limit = new CancellationTokenSource(TimeSpan.FromMinutes(30));
            var exited = process.WaitForExitAsync(limit.Token);
            while (!exited.IsCompleted)
            {
                // Wakes at least every 2 seconds to poll the stage file while the elevated process
                // runs.
                await Task.WhenAny(exited, Task.Delay(2000, ct));
                if (exited.IsCompleted) break;

                string? stageText = null;
                // The elevated process may be writing the file at that moment, so an IOException
                // here is skipped and the next poll tries again.
                try { if (File.Exists(result + ".stage")) stageText = (await File.ReadAllTextAsync(result + ".stage", ct)).Trim(); }
                catch (IOException) { }

                // For example, 90 seconds in gives min=1, so the text gets "Time so far: 1 min."
                // added. Under a minute, the text is passed on unchanged.
                var min = (int)(DateTime.UtcNow - started).TotalMinutes;
                if (stageText is { Length: > 0 })
                    stage?.Report(min < 1 ? stageText : $"{stageText} Time so far: {min} min.");
            }

            // Surfaces any cancellation of the wait as an exception, which the catch blocks below
            // turn into a result.
            await exited;
            try { File.Delete(result + ".stage"); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }

            // A missing result file and one that deserializes to null end in the same failure.
            var done = File.Exists(result)
                ? JsonSerializer.Deserialize<NvidiaInstallResult>(await File.ReadAllTextAsync(result, ct)) ?? new NvidiaInstallResult(false, "The installation ended without a result.", null)
                : new NvidiaInstallResult(false, "The installation ended without a result.", null);

            try { File.Delete(result); } catch (IOException) { }

            // the downloaded installer is only kept while it may still be needed
            if (done.Ok)
                try { File.Delete(file); } catch (IOException) { } catch (UnauthorizedAccessException) { }

            return done;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // This filtered catch sits above the general Win32Exception filter so that native
            // error 1223 is reported as a cancelled prompt. The kept file is found complete by
            // DownloadAsync on the next attempt.
            return new NvidiaInstallResult(false, "Nothing changed: the administrator prompt was cancelled. The download is kept, so trying again starts straight away.", null);
        }
        catch (OperationCanceledException)
        {
            return new NvidiaInstallResult(false, launched
                ? "Stopped waiting. NVIDIA's installer may still be running and install the driver: check again in a few minutes."
                : "Stopped. Nothing was installed.", null);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException or Win32Exception or InvalidOperationException)
        {
            return new NvidiaInstallResult(false, "The driver couldn't be downloaded or installed: " + ex.Message, null);
        }
    }

    /// <summary>
    /// Streams the body into file + ".part" and renames it only after the last byte. A file under
    /// the final name is therefore always a finished download. Progress is reported as a fraction
    /// from 0 to 1.
    /// </summary>
    private static async Task DownloadAsync(string url, string file, IProgress<double>? progress, CancellationToken ct)
    {
        using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        // A non-success status throws HttpRequestException, which InstallAsync turns into a
        // failure message.
        response.EnsureSuccessStatusCode();
        // This is null when the server sends no Content-Length. The reuse check is then skipped,
        // and only the final 1 is reported.
        var total = response.Content.Headers.ContentLength;

        // a finished, complete file is reused
        if (File.Exists(file) && total is { } t && new FileInfo(file).Length == t)
        {
            progress?.Report(1);
            return;
        }

        var part = file + ".part";
        await using var source = await response.Content.ReadAsStreamAsync(ct);
        // File.Create truncates any .part left over from an interrupted attempt, so every download
        // starts from zero.
        await using (var target = File.Create(part))
        {
            var buffer = new byte[64 * 1024];
            long done = 0;
            var last = DateTime.MinValue;
            int read;

            while ((read = await source.ReadAsync(buffer, ct)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), ct);
                done += read;

                // at most four progress reports a second
                if (total is > 0 && DateTime.UtcNow - last > TimeSpan.FromMilliseconds(250))
                {
                    last = DateTime.UtcNow;
                    // For example, 215 MB written of 860 MB reports 0.25.
                    progress?.Report((double)done / total.Value);
                }
            }
        }

        // overwrite replaces a file of the wrong size that is already under the final name.
        File.Move(part, file, overwrite: true);
        progress?.Report(1);
    }

    // Authenticode alone is not enough: any validly signed file passes it, so the signer has to be NVIDIA too.
    internal static bool SignedByNvidia(string file)
    {
        // Any cryptographic or file error counts as unsigned, for example when
        // CreateFromSignedFile finds no signature.
        try
        {
            // The chain and hash check runs first. Only after it passes is the signer
            // certificate's subject compared, ignoring case, against the expected company name.
            if (!WinTrust.Verify(file)) return false;
            using var certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(
                System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(file));
            return certificate.Subject.Contains("NVIDIA Corporation", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or IOException)
        { return false; }
    }

    /// <summary>The administrator half: make a restore point, then run the installer with its silent switches.</summary>
    public static int RunInstaller(string[] args)
    {
        // Runs in the elevated copy of the app, with the arguments InstallAsync built. The exit
        // code is 0 only for an Ok outcome.
        var file = WindowsDriverUpdates.Arg(args, "--install-nvidia");
        var version = WindowsDriverUpdates.Arg(args, "--version");
        var result = WindowsDriverUpdates.Arg(args, "--result");

        NvidiaInstallResult outcome;
        // The file is held open with writes, deletes and renames refused from the check below until
        // this method returns, so the installer that runs is the file whose signature was checked.
        FileStream? held = null;
        try { if (file is not null) held = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        using var _ = held;
        // The signature is checked again here, so the elevated process does not rely on the check
        // made in the other process.
        if (file is null || held is null || !SignedByNvidia(file))
        {
            outcome = new NvidiaInstallResult(false, "The driver file is missing or not signed by NVIDIA. Nothing was installed.", null);
        }
        else
        {
            // what the install is doing reaches the waiting app through a stage file beside the result
            var stageFile = result is null ? null : result + ".stage";
            // Every stage also goes to the log. Write failures are ignored because the stage file
            // only carries progress text.
            void Stage(string text)
            {
                Log(text);
                if (stageFile is null) return;
                try { File.WriteAllText(stageFile, text); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }

            Log($"Installing NVIDIA driver {version} from {file}");
            Stage("Making a restore point first…");
            // A restore point is attempted before the installer starts. If none is made, only the
            // final message changes and the install still goes ahead.
            var restored = WindowsDriverUpdates.MakeRestorePoint($"Drarimex: NVIDIA driver {version}");
            Log(restored ? "Restore point made." : "No restore point (Windows refused or made one recently).");

            try
            {
                Stage("NVIDIA's installer is unpacking and installing the driver. It usually takes 5 to 10 minutes, and the screen goes black a few times while the driver switches.");

                // going back to a driver older than the installed one is done as a clean install
                var installedNow = InstalledRelease();
                // clean is true only when both versions are known and NvidiaCatalog.IsNewer says
                // the installed one is newer than the target.
                var clean = installedNow is not null && version is not null && NvidiaCatalog.IsNewer(installedNow, version);
                Log($"Installed before: {installedNow ?? "unknown"}." + (clean ? " Older driver: clean install." : ""));

                // -noreboot: NVIDIA's installer must not restart the PC on its own
                using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                    file, clean ? "-s -noreboot -clean" : "-s -noreboot") { UseShellExecute = false, CreateNoWindow = true });

                if (process is null)
                {
                    outcome = new NvidiaInstallResult(false, "NVIDIA's installer didn't start.", null);
                }
                else
                {
                    // waits up to 25 minutes, and says so as soon as Windows reports the new driver
                    var limit = DateTime.UtcNow.AddMinutes(25);
                    var taken = false;
                    // Each round blocks for up to 5 seconds. The loop ends at the first of two
                    // events: the installer exits or the 25 minutes pass.
                    while (!process.WaitForExit(5000) && DateTime.UtcNow < limit)
                    {
                        // taken makes the "driver is in" stage appear only once, and WMI is
                        // queried each round until the versions match.
                        if (!taken && version is not null && InstalledRelease() == version)
                        {
                            taken = true;
                            Stage("The new driver is in. NVIDIA's installer is finishing up.");
                        }
                    }

                    Log(process.HasExited ? $"NVIDIA's installer exited with code {process.ExitCode}." : "NVIDIA's installer was still running after 25 minutes.");

                    // Windows' report decides first: a matching version is success. Otherwise exit
                    // code 0 counts as success pending a restart. Anything else fails, including
                    // an installer still running, which is reported as code -1.
                    var installed = InstalledRelease();
                    var ok = version is not null && installed == version;
                    var also = restored ? " A restore point was made first." : "";
                    outcome = ok
                        ? new(true, $"NVIDIA driver {version} is installed.{also} If anything looks wrong, Settings › System › Recovery › System Restore goes back.", installed)
                        : process is { HasExited: true, ExitCode: 0 }
                            ? new(true, $"NVIDIA's installer finished. Windows still reports {installed ?? "the old driver"}: restart the PC to finish." + also, installed)
                            : new(false, $"NVIDIA's installer stopped (code {(process.HasExited ? process.ExitCode : -1)}). Windows reports driver {installed ?? "unknown"}." + also, installed);
                }
            }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
            { outcome = new NvidiaInstallResult(false, "NVIDIA's installer couldn't run: " + ex.Message, null); }
        }

        Log("Result: " + outcome.Message);
        // Without --result, the outcome reaches only the log and the exit code.
        if (result is not null)
            File.WriteAllText(result, JsonSerializer.Serialize(outcome));
        return outcome.Ok ? 0 : 1;
    }

    /// <summary>
    /// Appends one timestamped line to nvidia-install.log. Every failure is swallowed, so logging
    /// can never interrupt an install.
    /// </summary>
    private static void Log(string line)
    {
        try { File.AppendAllText(Path.Combine(Folder, "nvidia-install.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {line}{Environment.NewLine}"); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Returns the release of the first video controller whose name contains the vendor name,
    /// converted by NvidiaDriver.Release. It returns null when no such controller is found or WMI
    /// fails.
    /// </summary>
    internal static string? InstalledRelease()
    {
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher(
                "SELECT Name, DriverVersion FROM Win32_VideoController");
            foreach (System.Management.ManagementBaseObject gpu in searcher.Get())
            {
                // Each WMI object is disposed as the loop moves on, including the one the method
                // returns from.
                using (gpu)
                {
                    if (gpu["Name"]?.ToString()?.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) == true)
                        return Drarimex.Core.Doctor.NvidiaDriver.Release(gpu["DriverVersion"]?.ToString());
                }
            }
        }
        catch (Exception ex) when (ex is System.Management.ManagementException or System.Runtime.InteropServices.COMException)
        { }
        return null;
    }

    /// <summary>
    /// The real catalogue question from the command line. Asks nvidia.com for the named card,
    /// writes one line per answer and says whether its download address would be trusted; with
    /// --download it also downloads the driver and checks its signature.
    /// </summary>
    public static int RunCheck(string[] args) => Task.Run(() => Check(args)).GetAwaiter().GetResult();

    /// <summary>
    /// With no card name given, a fixed default is used. "100.00" stands in as the installed
    /// version because only the latest release is wanted.
    /// </summary>
    private static async Task<int> Check(string[] args)
    {
        // A switch right after --nvidia-check is no card name, so the default applies then too.
        var name = WindowsDriverUpdates.Arg(args, "--nvidia-check") is { } card && !card.StartsWith("--", StringComparison.Ordinal)
            ? card : "GeForce RTX 4070";
        var resultFile = WindowsDriverUpdates.Arg(args, "--result");
        var lines = new List<string>();

        // Asks about both branches in turn. These two answers are the first two entries of lines,
        // which the exit code checks.
        foreach (var studio in new[] { false, true })
        {
            var check = await new WindowsNvidiaDrivers().CheckAsync(name, "100.00", studio);
            lines.Add($"{name} {(studio ? "Studio" : "Game Ready")}: " + (check.Latest is { } latest
                ? $"{latest.Title} · {latest.Released} · {latest.Size} · {latest.Url} · trusted={NvidiaCatalog.IsTrustedDownload(latest.Url)}"
                : "none: " + check.Problem));
        }

        var signed = true;
        if (args.Any(a => a.Equals("--download", StringComparison.OrdinalIgnoreCase)))
        {
            // Only the Game Ready branch is downloaded, into the temp folder, and the file is
            // deleted afterwards whatever happens.
            var release = (await new WindowsNvidiaDrivers().CheckAsync(name, "100.00", false)).Latest;
            if (release is not null && NvidiaCatalog.IsTrustedDownload(release.Url))
            {
                var file = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(release.Url).AbsolutePath));
                try
                {
                    await DownloadAsync(release.Url, file, null, default);
                    signed = SignedByNvidia(file);
                    // Integer division by 1048576 gives whole MiB; for example, 904,000,000 bytes
                    // shows as 862 MB.
                    lines.Add($"Downloaded {new FileInfo(file).Length / 1048576} MB · WinVerifyTrust={WinTrust.Verify(file)} · signed by NVIDIA={signed}");
                }
                catch (Exception ex) when (ex is HttpRequestException or IOException)
                { lines.Add("Download failed: " + ex.Message); signed = false; }
                finally { try { File.Delete(file); } catch (IOException) { } }
            }
        }

        if (resultFile is not null) File.WriteAllLines(resultFile, lines);
        // both answers have to come back from an NVIDIA host, and the signing check has to hold
        // if it was asked for
        return lines.Take(2).All(l => l.Contains("trusted=True")) && signed ? 0 : 1;
    }
}

/// <summary>Full Authenticode verification the way Windows itself does it: a certificate that merely says "NVIDIA Corporation" proves nothing unless its chain is trusted.</summary>
internal static class WinTrust
{
    private static readonly Guid Action = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>
    /// Returns true only when WinVerifyTrust returns 0. The file structure is copied into unmanaged
    /// memory, and finally releases it on every path.
    /// </summary>
    public static bool Verify(string path)
    {
        // Each cbStruct holds its own structure's marshalled size, because the API reads that size
        // before it reads the fields.
        var info = new FileInfo { cbStruct = (uint)System.Runtime.InteropServices.Marshal.SizeOf<FileInfo>(), pcwszFilePath = path };
        var pointer = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf<FileInfo>());
        try
        {
            System.Runtime.InteropServices.Marshal.StructureToPtr(info, pointer, false);
            var data = new Data
            {
                cbStruct = (uint)System.Runtime.InteropServices.Marshal.SizeOf<Data>(),
                dwUIChoice = 2, // WTD_UI_NONE
                fdwRevocationChecks = 0, // WTD_REVOKE_NONE — revocation lookups would make the answer depend on the network
                dwUnionChoice = 1, // WTD_CHOICE_FILE
                pFile = pointer,
                dwProvFlags = 0x1000,
            };
            return WinVerifyTrust(IntPtr.Zero, Action, ref data) == 0;
        }
        finally
        {
            // DestroyStructure frees the unmanaged copy of the path string that StructureToPtr
            // allocated, and only then is the block itself freed.
            System.Runtime.InteropServices.Marshal.DestroyStructure<FileInfo>(pointer);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(pointer);
        }
    }

    [System.Runtime.InteropServices.DllImport("wintrust.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStruct)] Guid action, ref Data data);

    /// <summary>
    /// The fields must keep the native structure's order and types, because the layout is passed to
    /// the API as is.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private struct FileInfo
    {
        public uint cbStruct;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]
        public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    /// <summary>
    /// Struct fields default to sequential layout, and every field here is blittable, so the struct
    /// goes to the API by ref without conversion.
    /// </summary>
    private struct Data
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }
}

/// <summary>
/// Previews NEVER touch the real card or the real catalogue: --demo exists precisely to show the
/// wizard without Drarimex changing anything on the machine it runs on.
/// </summary>
public sealed class DemoNvidiaDrivers : INvidiaDrivers
{
    /// <summary>
    /// Remembers the version the demo "installed", so that later checks report it as the installed
    /// driver.
    /// </summary>
    private string? _installed;

    public async Task<NvidiaCheck> CheckAsync(string gpuName, string installed, bool studio, CancellationToken ct = default)
    {
        // The delay imitates a network round trip, and cancelling ct throws out of it.
        await Task.Delay(800, ct);

        // The same release is returned for any card name. Only the version and title change with
        // studio.
        var release = new NvidiaRelease(studio ? "572.70" : "572.83", studio ? "NVIDIA Studio Driver" : "GeForce Game Ready Driver",
            "https://us.download.nvidia.com/Windows/572.83/572.83-desktop-win10-win11-64bit-international-dch-whql.exe",
            "Tue Mar 18, 2025", "862.42 MB", studio);
        return new NvidiaCheck(_installed ?? installed, release, null);
    }

    public async Task<NvidiaInstallResult> InstallAsync(NvidiaRelease release, IProgress<double> progress,
        IProgress<string>? stage = null, CancellationToken ct = default)
    {
        // Ten progress steps from 0.1 to 1.0, 150 ms apart.
        for (int i = 1; i <= 10; i++)
        { await Task.Delay(150, ct); progress?.Report(i / 10.0); }
        // the same message an installing machine shows, so the preview shows the stage text too
        stage?.Report("NVIDIA's installer is unpacking and installing the driver. It usually takes 5 to 10 minutes, and the screen goes black a few times while the driver switches. Time so far: 3 min.");
        await Task.Delay(600, ct);
        _installed = release.Version;
        return new NvidiaInstallResult(true, $"NVIDIA driver {release.Version} is installed. A restore point was made first. If anything looks wrong, Settings › System › Recovery › System Restore goes back.", release.Version);
    }
}
