using System.Runtime.InteropServices;

namespace XView.Native;

/// <summary>
/// A monitor's current display mode, read and changed through user32's display settings. The
/// codes are ChangeDisplaySettingsEx's DISP_CHANGE values, plus two of its own for the steps
/// before it (the App words them in DisplayChangeText).
/// </summary>
public static partial class DisplaySettings
{
    /// <summary>The window's monitor could not be found.</summary>
    public const int MonitorUnknown = 1000;

    /// <summary>The monitor's current mode could not be read.</summary>
    public const int ModeUnreadable = 1001;

    private const uint MonitorDefaultToNearest = 2;
    private const int CurrentSettings = -1;
    private const uint FieldOrientation = 0x80, FieldPelsWidth = 0x80000, FieldPelsHeight = 0x100000;

    /// <summary>The GDI device name (\\.\DISPLAY1) of the monitor the window is on, or null.</summary>
    public static unsafe string? MonitorDeviceOf(nint window)
    {
        if (!OperatingSystem.IsWindows()) return null;
        nint monitor = MonitorFromWindow(window, MonitorDefaultToNearest);
        var info = new MonitorInfoEx { Size = (uint)sizeof(MonitorInfoEx) };
        if (monitor == 0 || !GetMonitorInfoW(monitor, ref info)) return null;
        return new string(info.Device);
    }

    public static bool TryGetCurrentMode(string device, out DisplayMode mode)
    {
        bool read = TryReadCurrent(device, out DevMode current);
        mode = read ? new DisplayMode(current.DisplayOrientation, current.PelsWidth, current.PelsHeight) : default;
        return read;
    }

    /// <summary>
    /// Sets the orientation and size on the device's current mode, for this session only (not
    /// written to the registry), so a crash leaves the monitor as it was after the next sign-in.
    /// </summary>
    public static int Apply(string device, DisplayMode mode)
    {
        if (!TryReadCurrent(device, out DevMode current)) return ModeUnreadable;
        current.DisplayOrientation = mode.Orientation;
        current.PelsWidth = mode.PelsWidth;
        current.PelsHeight = mode.PelsHeight;
        current.Fields = FieldOrientation | FieldPelsWidth | FieldPelsHeight;
        return ChangeDisplaySettingsExW(device, ref current, 0, 0, 0);
    }

    private static unsafe bool TryReadCurrent(string device, out DevMode mode)
    {
        mode = new DevMode { Size = (ushort)sizeof(DevMode) };
        return OperatingSystem.IsWindows() && !string.IsNullOrEmpty(device)
            && EnumDisplaySettingsW(device, CurrentSettings, ref mode);
    }

    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct MonitorInfoEx
    {
        public uint Size;
        public fixed int Monitor[4];
        public fixed int Work[4];
        public uint Flags;
        public fixed char Device[32];
    }

    /// <summary>DEVMODEW with the display half of its unions (220 bytes).</summary>
    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct DevMode
    {
        public fixed char DeviceName[32];
        public ushort SpecVersion, DriverVersion, Size, DriverExtra;
        public uint Fields;
        public int PositionX, PositionY;
        public uint DisplayOrientation, DisplayFixedOutput;
        public short Color, Duplex, YResolution, TTOption, Collate;
        public fixed char FormName[32];
        public ushort LogPixels;
        public uint BitsPerPel, PelsWidth, PelsHeight, DisplayFlags, DisplayFrequency;
        public uint IcmMethod, IcmIntent, MediaType, DitherType, Reserved1, Reserved2, PanningWidth, PanningHeight;
    }

    [LibraryImport("user32.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static partial nint MonitorFromWindow(nint window, uint flags);

    [LibraryImport("user32.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetMonitorInfoW(nint monitor, ref MonitorInfoEx info);

    [LibraryImport("user32.dll", StringMarshalling = StringMarshalling.Utf16)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool EnumDisplaySettingsW(string device, int modeNumber, ref DevMode mode);

    [LibraryImport("user32.dll", StringMarshalling = StringMarshalling.Utf16)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static partial int ChangeDisplaySettingsExW(string device, ref DevMode mode, nint window, uint flags, nint parameter);
}
