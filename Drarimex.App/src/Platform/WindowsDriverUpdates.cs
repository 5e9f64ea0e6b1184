/*
 * Lists driver updates from the Windows Update Agent through late-bound COM and installs a chosen
 * subset in an elevated second copy of the program. InstallAsync starts that copy with the update
 * IDs and a temp result path, then waits for it. The copy enters through RunInstaller, repeats the
 * search, makes a restore point, downloads and installs the matches, and writes a JSON outcome.
 * InstallAsync then reads that file and deletes it.
 */
using System.Management;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32;
using Drarimex.Core.Drivers;

namespace Drarimex.App.Platform;

/// <summary>Driver updates, straight from Windows Update: no vendor list, no scraping a model number,
/// no demo data. Whatever this PC can actually use, Windows signs and ships.</summary>
public sealed class WindowsDriverUpdates : IDriverUpdates
{
    /// <summary>
    /// Only drivers that are neither installed nor hidden are offered, so a hidden driver never
    /// reaches the list or the installer.
    /// </summary>
    private const string Criteria = "IsInstalled=0 and Type='Driver' and IsHidden=0";

    /// <summary>
    /// The token only stops the work from starting: once Task.Run begins, the COM search runs to
    /// completion.
    /// </summary>
    public Task<IReadOnlyList<DriverUpdate>> SearchAsync(CancellationToken ct = default) =>
        Task.Run(() =>
        {
            var results = new List<DriverUpdate>();
            foreach (var u in Search(out _))
                results.Add(Read(u));
            return DriverUpdate.Ordered(results);
        }, ct);

    /// <summary>The driver updates Windows Update offers, as Updates-collection objects. <paramref
    /// name="session"/> has to stay referenced until the caller is done with them.</summary>
    private static List<dynamic> Search(out dynamic session)
    {
        var type = Type.GetTypeFromProgID("Microsoft.Update.Session")
            ?? throw new InvalidOperationException("Windows Update isn't available on this PC.");
        session = Activator.CreateInstance(type)!;
        session.ClientApplicationID = "Drarimex";
        dynamic searcher = session.CreateUpdateSearcher();
        dynamic result = searcher.Search(Criteria);

        var found = new List<dynamic>();
        // The COM collection is copied into a List so callers can use LINQ and foreach, and
        // RunInstaller can index it alongside the install results.
        for (int i = 0; i < (int)result.Updates.Count; i++)
            found.Add(result.Updates[i]);
        return found;
    }

    private static DriverUpdate Read(dynamic u)
    {
        // A null value, a COM failure or a missing property all become an empty string, so one
        // unreadable field blanks that field instead of dropping the whole update.
        static string ReadText(Func<string?> get)
        {
            try { return get() ?? ""; }
            catch (Exception ex) when (ex is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) { return ""; }
        }

        DateTime? date = null;
        // The date stays null and the size stays 0 when Windows doesn't supply them or they can't
        // be converted.
        try { date = (DateTime)u.DriverVerDate; } catch (Exception ex) when (ex is COMException or InvalidCastException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) { }
        long size = 0;
        try { size = Convert.ToInt64(u.MaxDownloadSize); }
        catch (Exception ex) when (ex is COMException or InvalidCastException or OverflowException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) { }

        return new DriverUpdate(ReadText(() => u.Identity.UpdateID), ReadText(() => u.Title), ReadText(() => u.DriverClass),
            ReadText(() => u.DriverManufacturer), ReadText(() => u.DriverModel), date, size);
    }

    public async Task<DriverInstallResult> InstallAsync(IReadOnlyList<string> ids)
    {
        // A fresh GUID gives each install its own file, so two runs can't read each other's
        // outcome.
        var result = Path.Combine(Path.GetTempPath(), $"Drarimex-drivers-{Guid.NewGuid():N}.json");
        var exe = Environment.ProcessPath ?? throw new InvalidOperationException("Drarimex's own file wasn't found.");
        try
        {
            // Shell execute is required for the runas verb. The result path is quoted because the
            // temp folder may contain spaces, for example --install-drivers a1,b2 --result
            // "C:\Users\x y\AppData\Local\Temp\Drarimex-drivers-<guid>.json".
            var start = new System.Diagnostics.ProcessStartInfo(exe,
                $"--install-drivers {string.Join(",", ids)} --result \"{result}\"")
            { UseShellExecute = true, Verb = "runas", WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden };
            using var p = System.Diagnostics.Process.Start(start);
            if (p == null) return new DriverInstallResult { Error = "Windows didn't start the installation." };

            // a driver install runs in the background with nothing on screen to wait for, so the timeout has to be generous.
            await p.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromMinutes(30)).Token);
            // The child's exit code is ignored; only the file decides the outcome.
            return File.Exists(result)
                ? DriverInstallResult.FromJson(await File.ReadAllTextAsync(result))
                : new DriverInstallResult { Error = "The installation ended without a result. Look in Settings › Windows Update › Update history." };
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // This filter precedes the general Win32Exception catch below, so the code 1223 case
            // gets its own message.
            return new DriverInstallResult { Error = "Nothing changed: the administrator prompt was cancelled." };
        }
        catch (OperationCanceledException)
        {
            // Only the wait is cancelled; the elevated copy is not stopped and keeps running.
            return new DriverInstallResult { Error = "Windows is still installing after 30 minutes. Look in Settings › Windows Update for how it's going." };
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException or JsonException)
        {
            return new DriverInstallResult { Error = "The installation couldn't run: " + ex.Message };
        }
        finally
        {
            // Runs on every path, including a cancelled prompt where no file was ever written.
            try { File.Delete(result); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>The elevated half: searches Windows Update again, then downloads and installs the updates
    /// whose IDs were passed in, and writes the outcome to the result file.</summary>
    public static int RunInstaller(string[] args)
    {
        // A missing or empty ID argument gives an empty set, which matches nothing and ends in the
        // "no longer offered" error. IDs are compared case-insensitively.
        var ids = (Arg(args, "--install-drivers") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var result = Arg(args, "--result");
        DriverInstallResult outcome;
        try
        {
            // The search is repeated because this process can't receive the other process's COM
            // objects; the session is kept for the downloader and installer below.
            var chosen = Search(out dynamic session).Where(u => ids.Contains((string)u.Identity.UpdateID)).ToList();
            if (chosen.Count == 0)
            {
                // a driver that's gone between listing and installing may have been installed by Windows already.
                outcome = new DriverInstallResult { Error = "These drivers are no longer offered: Windows may have installed them already." };
            }
            else
            {
                // A failed restore point does not stop the install; it is only reported through
                // RestorePointMade.
                bool restorePoint = MakeRestorePoint();

                dynamic collection = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.UpdateColl")!)!;
                foreach (var u in chosen)
                {
                    // Any pending licence is accepted on the user's behalf before the update joins
                    // the collection.
                    if (!(bool)u.EulaAccepted) u.AcceptEula();
                    collection.Add(u);
                }
                dynamic downloader = session.CreateUpdateDownloader();
                downloader.Updates = collection;
                // Download blocks until it finishes, and the installer then reuses the same
                // collection.
                downloader.Download();
                dynamic installer = session.CreateUpdateInstaller();
                installer.Updates = collection;
                dynamic r = installer.Install();

                // ResultCode: 2 succeeded, 3 succeeded with errors (those count as installed: Windows has put them on)
                var installed = new List<string>();
                var failed = new List<string>();
                // Result index i matches chosen[i] because the collection was filled in the same
                // order.
                for (int i = 0; i < chosen.Count; i++)
                    ((int)r.GetUpdateResult(i).ResultCode is 2 or 3 ? installed : failed).Add((string)chosen[i].Title);

                outcome = new DriverInstallResult
                {
                    Installed = installed,
                    Failed = failed,
                    RestartNeeded = (bool)r.RebootRequired,
                    RestorePointMade = restorePoint,
                };
            }
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        {
            // Other exception types, such as a file error, propagate, and then no result file is
            // written.
            outcome = new DriverInstallResult { Error = "Windows Update couldn't install them: " + ex.Message };
        }

        if (result != null)
            File.WriteAllText(result, outcome.ToJson());
        // Partial failures still exit 0; only a set Error gives 1.
        return outcome.Error == null ? 0 : 1;
    }

    /// <summary>Asks Windows's own System Restore for a restore point before a driver install. Must run
    /// elevated. Returns whether Windows reported success.</summary>
    internal static bool MakeRestorePoint(string name = "Drarimex: driver updates")
    {
        try
        {
            using var srService = new ManagementClass(@"\\.\root\default", "SystemRestore", null);
            // Only a uint result of zero counts as success; any other code or result type returns
            // false.
            return srService.InvokeMethod("CreateRestorePoint", [name, 10u, 100u]) is uint code && code == 0;
        }
        catch (Exception ex) when (ex is ManagementException or COMException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    internal static string? Arg(string[] args, string name)
    {
        // The value is the element after the flag, so ["--result", "x.json"] gives "x.json", and a
        // flag in last position gives null.
        int i = Array.FindIndex(args, a => a.Equals(name, StringComparison.OrdinalIgnoreCase));
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }
}
