/*
 * Fills one HardwareProfile from WMI, the registry and the process list, with each section read by
 * its own method on a worker thread. ScanAsync wraps every section reader in Safe, so a reader
 * that throws one of the listed environment exceptions leaves that section at its empty default
 * while the other sections still fill. Query is the shared WMI entry point, and Str and Num turn
 * missing properties into empty text or zero. The app reader combines Uninstall entries, running
 * processes and the UserAssist record through AppCatalog, and each usage source is guarded on its
 * own.
 */
using System.Runtime.InteropServices;
using System.Security;
using System.IO;
using System.Management;
using Microsoft.Win32;
using System.ComponentModel;
using Drarimex.Core.Hardware;
using DriveInfo = Drarimex.Core.Hardware.DriveInfo;

namespace Drarimex.App.Platform;

/// <summary>
/// Real hardware reader, on WMI. Every section fails soft: a section we can't read comes back
/// empty instead of failing the whole scan, rather than one try/catch per field.
/// </summary>
internal sealed class WmiHardwareScanner : IHardwareScanner
{
    // WMI is blocking COM; run it off the caller's thread.
    public Task<HardwareProfile> ScanAsync(CancellationToken ct = default) => Task.Run(() =>
    {
        var gpus = Safe(ReadGpus, []);

        // ct only stops Task.Run from starting; the section readers take no token, so a scan that
        // has already begun runs to the end.
        return new HardwareProfile
        {
            System = Safe(ReadSystem, new SystemInfo()),
            Cpu = Safe(ReadCpu, new CpuInfo()),
            Gpus = gpus,
            Memory = Safe(ReadMemory, new MemoryInfo()),
            Drives = Safe(ReadDrives, []),
            Displays = Safe(ReadDisplays, []),
            Apps = Safe(ReadApps, []),
            ScannedAt = DateTimeOffset.Now
        };
    }, ct);

    /// <summary>
    /// Only the listed exception types turn into the fallback; any other exception still propagates
    /// and faults the task returned by ScanAsync.
    /// </summary>
    private static T Safe<T>(Func<T> read, T fallback)
    {
        // Hardware reads are environment-dependent (WMI, .NET's device enumeration)
        // and not contract bugs — an empty section is better than a crashed scan.
        try { return read(); }
        catch (Exception ex) when (ex is ManagementException or UnauthorizedAccessException
                                    or InvalidOperationException or COMException
                                    or SecurityException or IOException) { return fallback; }
    }

    /// <summary>
    /// A missing or null property gives an empty string, so callers test Length rather than null.
    /// </summary>
    private static string Str(ManagementBaseObject o, string p) => o[p]?.ToString()?.Trim() ?? "";
    /// <summary>
    /// Null becomes 0, so a result of 0 stands both for an absent property and a real zero;
    /// Convert.ToInt64 also widens the unsigned WMI integer types.
    /// </summary>
    private static long Num(ManagementBaseObject o, string p) => o[p] is null ? 0 : Convert.ToInt64(o[p]);

    private static SystemInfo ReadSystem()
    {
        // FirstOrDefault leaves null when the class has no instance, and each field below checks
        // for that and falls back to an empty string.
        var system = Query("SELECT Caption, BuildNumber FROM Win32_OperatingSystem").FirstOrDefault();
        var computer = Query("SELECT Manufacturer, Model FROM Win32_ComputerSystem").FirstOrDefault();

        // ChassisTypes: 8/9/10/14 are notebook/portable forms; 30/31/32 are tablets.
        ushort[] laptopChassis = [8, 9, 10, 11, 12, 14, 18, 21, 30, 31, 32];
        var chassis = Query("SELECT ChassisTypes FROM Win32_SystemEnclosure");
        // A machine counts as portable if any enclosure lists any code from the set; for example,
        // an enclosure reporting [3, 10] matches on 10.
        var isLaptop = chassis.Any(c => ((ushort[])c["ChassisTypes"]).Any(t => laptopChassis.Contains(t)));

        // ToList runs the query once, because the battery rows are used twice; any battery at all
        // also marks the machine a laptop, even when no chassis code matched.
        var batteries = Query("SELECT BatteryStatus FROM Win32_Battery").ToList();

        // Caption loses its "Microsoft " prefix, and OnBattery is true when any battery reports
        // status 1. GameMode is false only for an explicit 0: a missing value gives null, and null
        // is not 0.
        return new SystemInfo
        {
            OsName = system is null ? "" : Str(system, "Caption").Replace("Microsoft ", ""),
            OsBuild = system is null ? "" : Str(system, "BuildNumber"),
            Manufacturer = computer is null ? "" : Str(computer, "Manufacturer"),
            Model = computer is null ? "" : Str(computer, "Model"),
            IsLaptop = isLaptop || batteries.Count > 0,
            OnBattery = batteries.Any(b => Num(b, "BatteryStatus") == 1),

            GameMode = ReadDword(Registry.CurrentUser, @"Software\Microsoft\GameBar", "AutoGameModeEnabled") is not 0,
            // HwSchMode: 2 = on, 1 = supported-but-off, missing = unsupported.
            GpuScheduling = ReadDword(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "HwSchMode") switch
            {
                2 => true,
                1 => false,
                _ => null
            }
        };
    }

    private static int? ReadDword(RegistryKey hive, string path, string name)
    {
        // Registry reads are advisory, similar to the WMI queries above: a missing
        // key or no read access should fall back to unknown, not throw.
        try
        {
            using var key = hive.OpenSubKey(path);
            // Only a DWORD value comes back as int, so a string or QWORD value, like a missing key
            // or value, yields null.
            return key?.GetValue(name) is int v ? v : null;
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    private static CpuInfo ReadCpu()
    {
        // First throws InvalidOperationException on an empty result, which Safe turns into an
        // empty CpuInfo; with several processors only the first row is read.
        var c = Query("SELECT Name, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed FROM Win32_Processor").First();
        return new CpuInfo
        {
            Name = Str(c, "Name"),
            Cores = (int)Num(c, "NumberOfCores"),
            Threads = (int)Num(c, "NumberOfLogicalProcessors"),
            MaxClockMhz = (int)Num(c, "MaxClockSpeed")
        };
    }

    /// <summary>
    /// Rows are mapped first and filtered after, so only controllers with a non-empty name reach
    /// the profile.
    /// </summary>
    private static IReadOnlyList<GpuInfo> ReadGpus() => Query("SELECT Name, DriverVersion, DriverDate FROM Win32_VideoController")
        .Select(g =>
        {
            var name = Str(g, "Name");
            DateTime? driverDate = null;
            var raw = Str(g, "DriverDate");
            // DriverDate is a CIM datetime string; an out-of-range value leaves the date null
            // instead of dropping the GPU.
            if (raw.Length > 0) { try { driverDate = ManagementDateTimeConverter.ToDateTime(raw); } catch (ArgumentOutOfRangeException) { } }
            return new GpuInfo
            {
                Name = name,
                Vendor = GpuClassifier.Vendor(name),
                IsDiscrete = GpuClassifier.IsDiscrete(name),
                DriverVersion = Str(g, "DriverVersion"),
                DriverDate = driverDate
            };
        })
        .Where(g => g.Name.Length > 0).ToList();

    private static MemoryInfo ReadMemory()
    {
        var sticks = Query("SELECT Capacity, Speed, ConfiguredClockSpeed, SMBIOSMemoryType FROM Win32_PhysicalMemory").ToList();
        // The slot count sums MemoryDevices across all memory arrays; for example, two arrays of 2
        // give 4.
        var slots = Query("SELECT MemoryDevices FROM Win32_PhysicalMemoryArray").Sum(a => Num(a, "MemoryDevices"));

        // SMBIOSMemoryType: 26 = DDR4, 34 = DDR5, 24 = DDR3.
        var type = sticks.Select(s => Num(s, "SMBIOSMemoryType")).FirstOrDefault() switch
        {
            26 => "DDR4",
            34 => "DDR5",
            24 => "DDR3",
            _ => ""
        };

        // The memory type comes from the first module only. Both speeds take the minimum across
        // modules, so 3200 and 2666 give 2666, and DefaultIfEmpty(0) keeps Min from throwing when
        // no module is listed.
        return new MemoryInfo
        {
            TotalBytes = sticks.Sum(s => Num(s, "Capacity")),
            Type = type,
            ConfiguredMts = sticks.Select(s => (int)Num(s, "ConfiguredClockSpeed")).DefaultIfEmpty(0).Min(),
            ReportedMaxMts = sticks.Select(s => (int)Num(s, "Speed")).DefaultIfEmpty(0).Min(),
            ModuleCount = sticks.Count,
            SlotCount = (int)slots
        };
    }

    private static IReadOnlyList<DriveInfo> ReadDrives()
    {
        // SSD vs HDD. Win32_LogicalDisk can't tell them apart; the Storage namespace can.
        // If that namespace is unavailable, every medium is reported as Unknown — the fallback is
        // silent about it on purpose: an unknown medium is useless, not wrong.
        var systemDrive = Environment.GetEnvironmentVariable("SystemDrive") ?? "C:";
        // Both maps are keyed by drive letter plus colon, such as "C:", to match Win32_LogicalDisk
        // DeviceID without regard to case.
        Dictionary<string, DriveMedia> media = new(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> health = new(StringComparer.OrdinalIgnoreCase);
        try
        {
            // If the Storage namespace throws ManagementException, both maps stay empty, so every
            // drive takes the default media value and empty health.
            var physical = Query("SELECT DeviceId, MediaType, BusType, HealthStatus FROM MSFT_PhysicalDisk", @"root\Microsoft\Windows\Storage").ToList();
            // BusType 17 is tested before MediaType, so such a disk reports Nvme whatever its
            // MediaType; otherwise 3 maps to Hdd and 4 to Ssd.
            var byDisk = physical.ToDictionary(
                d => Str(d, "DeviceId"),
                d => Num(d, "BusType") == 17 ? DriveMedia.Nvme :
                     Num(d, "MediaType") == 3 ? DriveMedia.Hdd :
                     Num(d, "MediaType") == 4 ? DriveMedia.Ssd : DriveMedia.Unknown);
            // HealthStatus 0, 1 and 2 become text, and any other value becomes an empty string.
            var healthByDisk = physical.ToDictionary(
                d => Str(d, "DeviceId"),
                d => Num(d, "HealthStatus") switch { 0 => "Healthy", 1 => "Warning", 2 => "Unhealthy", _ => "" });
            foreach (var p in Query("SELECT DriveLetter, DiskNumber FROM MSFT_Partition", @"root\Microsoft\Windows\Storage"))
            {
                var raw = p["DriveLetter"];
                // A partition without a letter reports '\0' or a non-char value, and the loop
                // skips it.
                var letter = raw is char c && c is not '\0' ? c.ToString() : "";
                if (letter.Length == 0)
                    continue;
                // DiskNumber is turned into text to match the DeviceId string key; for example,
                // partition D on disk 1 takes the media and health of the physical disk whose
                // DeviceId is "1".
                if (byDisk.TryGetValue(Num(p, "DiskNumber").ToString(), out var m))
                {
                    media[letter + ":"] = m;
                    health[letter + ":"] = healthByDisk.GetValueOrDefault(Num(p, "DiskNumber").ToString()) ?? "";
                }
            }
        }
        catch (ManagementException) { }

        // DriveType 3 limits the list to local fixed disks, and zero-size volumes are dropped. The
        // system drive sorts first and the rest follow by letter, so D:, C:, E: becomes C:, D:, E:
        // when C: is the system drive.
        return Query("SELECT DeviceID, VolumeName, Size, FreeSpace FROM Win32_LogicalDisk WHERE DriveType = 3")
            .Select(d => new DriveInfo
            {
                Letter = Str(d, "DeviceID"),
                Label = Str(d, "VolumeName"),
                SizeBytes = Num(d, "Size"),
                FreeBytes = Num(d, "FreeSpace"),
                IsSystem = string.Equals(Str(d, "DeviceID"), systemDrive, StringComparison.OrdinalIgnoreCase),
                Media = media.GetValueOrDefault(Str(d, "DeviceID")),
                Health = health.GetValueOrDefault(Str(d, "DeviceID")) ?? ""
            })
            .Where(d => d.SizeBytes > 0)
            .OrderByDescending(d => d.IsSystem).ThenBy(d => d.Letter)
            .ToList();
    }

    private static IReadOnlyList<DisplayInfo> ReadDisplays()
    {
        var displays = DisplayModes.List();
        var n = 0;
        // n advances as Select runs after the ordering, and ToList enumerates once, so the primary
        // is number 1 and the others follow. For example, three displays give "your main display",
        // "display 2" and "display 3"; a single display is always "your display".
        return displays.OrderByDescending(d => d.IsPrimary).Select(d =>
        {
            n++;
            return new DisplayInfo
            {
                DeviceName = d.DeviceName,
                FriendlyName = displays.Count == 1 ? "your display" : d.IsPrimary ? "your main display" : $"display {n}",
                AdapterName = d.AdapterName,
                AdapterIsDiscrete = GpuClassifier.IsDiscrete(d.AdapterName),
                IsPrimary = d.IsPrimary,
                Width = d.Width, Height = d.Height, CurrentHz = d.CurrentHz, MaxHz = d.MaxHz
            };
        }).ToList();
    }

    // Uninstall holds what the user sees in Settings -> Apps: HKLM machine-wide, HKCU per user.
    // HKLM\SOFTWARE\WOW6432Node\...\Uninstall (32-bit on 64-bit) is read through the Registry32 view: half the apps live there.
    private static IReadOnlyList<InstalledApp> ReadApps()
    {
        // The names and icon paths go into separate lists, so a path is not tied to its entry;
        // Recognise and ByExe pair them by catalog name later.
        List<string> names = [], exePaths = [];
        // HKLM is read through both the 64-bit and 32-bit views, so an app listed in several
        // sources is added once per source.
        foreach (var (hive, view) in new[] { (RegistryHive.LocalMachine, RegistryView.Registry64),
                                             (RegistryHive.LocalMachine, RegistryView.Registry32),
                                             (RegistryHive.CurrentUser, RegistryView.Default) })
        {
            using var baseKey = RegistryKey.OpenBaseKey(hive, view);
            using var uninstall = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
            if (uninstall is null)
                continue;
            foreach (var sub in uninstall.GetSubKeyNames())
            {
                using var k = uninstall.OpenSubKey(sub);
                if (k?.GetValue("DisplayName") is not string name)
                    continue;
                names.Add(name);
                // DisplayIcon may be quoted and may end in ",index". Taking the part before the
                // first comma and trimming quotes and spaces leaves the path, so
                // "\"C:\App\app.exe\",0" gives C:\App\app.exe.
                if (k.GetValue("DisplayIcon") is string icon)
                    exePaths.Add(icon.Split(',')[0].Trim('"', ' '));
            }
        }

        // An Uninstall entry proves install, not use. Running processes and
        // UserAssist (ROT13 value names, written on Explorer launches) prove
        // someone ran it. Each source is read under Safe: one failing source
        // must not sink the list.
        return AppCatalog.Merge(
            AppCatalog.Recognise(names).Select(a => a with
            {
                ExePath = exePaths.FirstOrDefault(p => AppCatalog.ByExe(p)?.Name == a.Name)
            }).ToList(),
            Safe(RunningPrograms, []),
            Safe(UsageRecord, []));
    }

    // Catalog names of the known apps running right now, other than our own processes.
    internal static HashSet<string> RunningAppNames()
    {
        HashSet<string> names = [];
        foreach (var p in System.Diagnostics.Process.GetProcesses())
        {
            // Every Process object is disposed, including the ones that are skipped.
            using (p)
            {
                if (ProcessWatcher.IsOwn(p.Id))
                    continue;
                // ProcessName has no extension, so ".exe" is appended for the catalog lookup; the
                // HashSet collapses several instances of an app into one name.
                if (AppCatalog.ByExe(p.ProcessName + ".exe") is { } a)
                    names.Add(a.Name);
            }
        }
        return names;
    }

    // Running right now: the strongest possible proof of use, but blind to
    // apps that have come and gone since the machine started.
    internal static IReadOnlyList<string> RunningPrograms()
    {
        List<string> programs = [];
        foreach (var p in System.Diagnostics.Process.GetProcesses())
        {
            using (p)
            {
                var exe = p.ProcessName + ".exe";
                if (ProcessWatcher.IsOwn(p.Id) || AppCatalog.ByExe(exe) is null)
                    continue;
                // MainModule reads need the target's own rights or more;
                // access denials and exits race the enumeration.
                var path = exe;
                // When the full path can't be read, the bare executable name stays in place, so a
                // recognised process is still listed.
                try { path = p.MainModule?.FileName ?? exe; }
                catch (Exception ex) when (ex is Win32Exception or InvalidOperationException) { }
                programs.Add(path);
            }
        }
        return programs;
    }

    private static IReadOnlyList<AppCatalog.Usage> UsageRecord()
    {
        List<AppCatalog.Usage> records = [];
        using var key = Registry.CurrentUser.OpenSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Explorer\UserAssist");
        if (key is null)
            return records;
        foreach (var guid in key.GetSubKeyNames())
        {
            using var count = key.OpenSubKey(guid + @"\Count");
            if (count is null)
                continue;
            foreach (var valueName in count.GetValueNames())
            {
                // Value names are ROT13 text, and decoding gives a path that AppCatalog.ByExe can
                // match; names it doesn't recognise are skipped.
                var decoded = Rot13(valueName);
                // Data shorter than 68 bytes is skipped, because the read at offset 60 needs 8
                // bytes ending at 68.
                if (AppCatalog.ByExe(decoded) is null || count.GetValue(valueName) is not byte[] data
                    || data.Length < 68)
                    continue;
                // The run count is read at offset 4, focus milliseconds at 12 and a FILETIME at
                // 60. A zero or negative FILETIME leaves the last-run time null, and a negative
                // count is clamped to 0.
                var runs = BitConverter.ToInt32(data, 4);
                var focusMs = BitConverter.ToUInt32(data, 12);
                var ft = BitConverter.ToInt64(data, 60);
                records.Add(new AppCatalog.Usage(ExpandKnownFolder(decoded),
                    ft > 0 ? DateTime.FromFileTime(ft) : null, TimeSpan.FromMilliseconds(focusMs),
                    Math.Max(runs, 0)));
            }
        }
        return records;
    }

    /// <summary>
    /// ASCII letters rotate by 13 within their case and everything else passes through, so "abc"
    /// becomes "nop" and applying it twice restores the input.
    /// </summary>
    private static string Rot13(string s)
        => new(s.Select(c => c is >= 'a' and <= 'z' ? (char)('a' + (c - 'a' + 13) % 26)
                           : c is >= 'A' and <= 'Z' ? (char)('A' + (c - 'A' + 13) % 26) : c).ToArray());

    // UserAssist writes paths in %KnownFolder% form; the catalog speaks %ProgramFiles%.
    private static string ExpandKnownFolder(string path)
    {
        Dictionary<string, Environment.SpecialFolder> known = new(StringComparer.OrdinalIgnoreCase)
        {
            ["{6D809377-6AF0-444B-8957-A3773F02200E}"] = Environment.SpecialFolder.ProgramFiles,
            ["{7C5A40EF-A0FB-4BFC-874A-C0F2E0B9FA8E}"] = Environment.SpecialFolder.ProgramFilesX86,
            ["{F38BF404-1D43-42F2-9305-67DE0B28FC23}"] = Environment.SpecialFolder.Windows,
            ["{1AC14E77-02E7-4E5D-B744-2EB1AE5198B7}"] = Environment.SpecialFolder.System
        };
        // Only a leading brace-delimited token found in the map is replaced by that folder's path,
        // with the rest of the path appended; unknown GUIDs and plain paths come back unchanged.
        var brace = path.IndexOf('}');
        return path.StartsWith('{') && brace > 0 && known.TryGetValue(path[..(brace + 1)], out var folder)
            ? Environment.GetFolderPath(folder) + path[(brace + 1)..] : path;
    }

    /// <summary>
    /// The query runs only when enumerated, and the searcher stays open until enumeration ends;
    /// First or FirstOrDefault stop early and dispose it, while ToList above keeps a result set to
    /// one round-trip.
    /// </summary>
    private static IEnumerable<ManagementBaseObject> Query(string wql, string scope = @"root\cimv2")
    {
        using var searcher = new ManagementObjectSearcher(scope, wql);
        foreach (ManagementBaseObject o in searcher.Get())
            yield return o;
    }
}
