/*
 * Reads and sets display modes through user32. List walks the display devices attached to the
 * desktop and reads each one's current mode and the fastest rate it offers at that resolution.
 * CurrentHz reads one display's rate, and SetRefreshRate asks Windows for a new one and throws
 * InvalidOperationException when Windows refuses, which the hardware scanner's Safe catches.
 */
using System.Runtime.InteropServices;

namespace Drarimex.App.Platform;

/// <summary>The screens Windows has attached to the desktop, and their refresh rates.</summary>
internal static class DisplayModes
{
    /// <summary>One attached display as Windows reports it.</summary>
    /// <param name="MaxHz">The highest rate the display offers at its current resolution.</param>
    public sealed record Display(string DeviceName, string AdapterName, bool IsPrimary,
                                 int Width, int Height, int CurrentHz, int MaxHz);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DisplayDevice
    {
        public int Size;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public int StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }

    /// <summary>
    /// DEVMODEW, display half of the union; Size is filled with the marshalled size before each
    /// call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DevMode
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        public short SpecVersion;
        public short DriverVersion;
        public short Size;
        public short DriverExtra;
        public int Fields;
        public int PositionX;
        public int PositionY;
        public int DisplayOrientation;
        public int DisplayFixedOutput;
        public short Color;
        public short Duplex;
        public short YResolution;
        public short TTOption;
        public short Collate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string FormName;
        public short LogPixels;
        public int BitsPerPel;
        public int PelsWidth;
        public int PelsHeight;
        public int DisplayFlags;
        public int DisplayFrequency;
        public int IcmMethod;
        public int IcmIntent;
        public int MediaType;
        public int DitherType;
        public int Reserved1;
        public int Reserved2;
        public int PanningWidth;
        public int PanningHeight;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplayDevices(string? device, uint index, ref DisplayDevice info, uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplaySettings(string device, int mode, ref DevMode info);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int ChangeDisplaySettingsEx(string device, ref DevMode mode, IntPtr hwnd, uint flags, IntPtr param);

    private const int AttachedToDesktop = 0x1;
    private const int PrimaryDevice = 0x4;
    private const int CurrentSettings = -1;
    private const int FieldFrequency = 0x400000;
    private const uint UpdateRegistry = 0x1;

    /// <summary>
    /// Displays whose current mode can't be read are left out rather than failing the list.
    /// </summary>
    public static IReadOnlyList<Display> List()
    {
        var list = new List<Display>();
        for (uint i = 0; ; i++)
        {
            // Adapters' outputs are numbered from 0; the first index Windows rejects ends the list.
            var device = new DisplayDevice { Size = Marshal.SizeOf<DisplayDevice>() };
            if (!EnumDisplayDevices(null, i, ref device, 0))
                break;
            if ((device.StateFlags & AttachedToDesktop) == 0 || !TryCurrent(device.DeviceName, out var current))
                continue;

            // Every mode the display offers is walked; only those at the current resolution count.
            var max = current.DisplayFrequency;
            var mode = NewMode();
            for (var m = 0; EnumDisplaySettings(device.DeviceName, m, ref mode); m++)
                if (mode.PelsWidth == current.PelsWidth && mode.PelsHeight == current.PelsHeight)
                    max = Math.Max(max, mode.DisplayFrequency);

            list.Add(new Display(device.DeviceName, device.DeviceString, (device.StateFlags & PrimaryDevice) != 0,
                                 current.PelsWidth, current.PelsHeight, current.DisplayFrequency, max));
        }
        return list;
    }

    public static int CurrentHz(string deviceName) =>
        TryCurrent(deviceName, out var current) ? current.DisplayFrequency
            : throw new InvalidOperationException($"Windows could not read the mode of {deviceName}.");

    /// <summary>Keeps the resolution and changes only the rate, saved so it survives a restart.</summary>
    public static void SetRefreshRate(string deviceName, int hz)
    {
        if (!TryCurrent(deviceName, out var mode))
            throw new InvalidOperationException($"Windows could not read the mode of {deviceName}.");
        mode.DisplayFrequency = hz;
        mode.Fields = FieldFrequency;
        var result = ChangeDisplaySettingsEx(deviceName, ref mode, IntPtr.Zero, UpdateRegistry, IntPtr.Zero);
        if (result != 0)
            throw new InvalidOperationException($"Windows refused {hz} Hz for this display (code {result}).");
    }

    private static bool TryCurrent(string deviceName, out DevMode mode)
    {
        mode = NewMode();
        return EnumDisplaySettings(deviceName, CurrentSettings, ref mode);
    }

    private static DevMode NewMode() => new() { Size = (short)Marshal.SizeOf<DevMode>() };
}
