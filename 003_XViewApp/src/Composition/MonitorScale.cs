using Microsoft.UI.Windowing;

namespace XView.App.Composition;

// AppWindow ↔ native bridge for DPI: reads the window's DPI through the native P/Invoke library
// (which degrades to 0 on failure) and converts to the scale factor where 96 DPI = 1.0. Unknown is
// NaN, not zero: a zero scale would read as a real setting and shrink persisted dimensions.
internal static class MonitorScale
{
    internal const double Unknown = double.NaN;
    private const double Baseline = 96.0;

    internal static double OfWindow(nint window)
    {
        return FromDpi(XView.Native.MonitorDpi.OfWindow(window));
    }

    internal static double OfPoint(int x, int y)
    {
        return FromDpi(XView.Native.MonitorDpi.OfPoint(x, y));
    }

    private static double FromDpi(uint dpi)
    {
        // Example: 144 DPI gives 1.5, 96 gives 1.0, and 0 gives NaN.
        return dpi == 0 ? Unknown : dpi / Baseline;
    }
}
