using System.Runtime.InteropServices;

namespace XView.Native;

/// <summary>The DPI of a window's or a point's monitor; 0 when Windows cannot tell.</summary>
public static partial class MonitorDpi
{
    private const uint MonitorDefaultToNearest = 2;
    private const int EffectiveDpi = 0;

    public static uint OfWindow(nint window) => GetDpiForWindow(window);

    public static uint OfPoint(int x, int y)
    {
        nint monitor = MonitorFromPoint(new Point(x, y), MonitorDefaultToNearest);
        if (monitor == 0)
        {
            return 0;
        }

        // A failed HRESULT leaves the outputs meaningless, so it reports 0 like the window form.
        return GetDpiForMonitor(monitor, EffectiveDpi, out uint dpiX, out _) < 0 ? 0 : dpiX;
    }

    [StructLayout(LayoutKind.Sequential)]
    private readonly record struct Point(int X, int Y);

    [LibraryImport("user32.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static partial uint GetDpiForWindow(nint window);

    [LibraryImport("user32.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static partial nint MonitorFromPoint(Point point, uint flags);

    [LibraryImport("shcore.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static partial int GetDpiForMonitor(nint monitor, int dpiType, out uint dpiX, out uint dpiY);
}
