using System;

namespace XView.App.Overlays;

/// <summary>
/// The folder list's background opacity.
/// Pure arithmetic over unclamped input — the caller owns storage and notification.
/// </summary>
public static class FolderListOpacity
{
    /// <summary>The list's answer until the user chooses one.</summary>
    public const double Default = 0.72;

    /// <summary>Most transparent setting allowed.</summary>
    public const double Minimum = 0.05;

    /// <summary>Fully opaque.</summary>
    public const double Maximum = 1.0;

    /// <summary>One keystroke or one menu item.</summary>
    public const double Step = 0.05;

    /// <summary>Pulls a <see cref="double"/> into range. A non-finite value answers
    /// <see cref="Default"/> rather than either endpoint.</summary>
    public static double Clamp(double opacity)
    {
        // NaN would pass through Math.Clamp unchanged, so non-finite input is caught first.
        if (!double.IsFinite(opacity))
        {
            return Default;
        }
        // With Step 0.05, the Minimum keeps the list from becoming fully invisible.
        return Math.Clamp(opacity, Minimum, Maximum);
    }
}
