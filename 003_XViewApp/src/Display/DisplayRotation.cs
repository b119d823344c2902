using XView.Native;

namespace XView.App.Display;

/// <summary>
/// Turns the monitor under a window a quarter turn clockwise, and puts a saved mode back. The
/// code is 0 on success, else a <see cref="DisplaySettings"/> code that DisplayChangeText words.
/// </summary>
public static class DisplayRotation
{
    public static (int Code, string? Device, DisplayMode Original, DisplayMode Rotated) TryRotateClockwise(nint window)
    {
        string? device = DisplaySettings.MonitorDeviceOf(window);
        if (device is null) return (DisplaySettings.MonitorUnknown, null, default, default);
        if (!DisplaySettings.TryGetCurrentMode(device, out DisplayMode original))
            return (DisplaySettings.ModeUnreadable, device, default, default);

        DisplayMode rotated = MonitorRotationPlan.TargetFor(original, MonitorRotationPlan.NextClockwise(original.Orientation));
        return (DisplaySettings.Apply(device, rotated), device, original, rotated);
    }

    public static int TryApply(string device, DisplayMode mode) => DisplaySettings.Apply(device, mode);
}
