using System;

namespace XView.App.Overlays;

/// <summary>
/// The panel's width and the pane splitter's step — the one place both bounds live.
/// Pure arithmetic; the caller owns storage and notification.
/// </summary>
public static class FolderListWidth
{
    public const double Default = 248.0;
    public const double Minimum = 140.0;
    public const double Maximum = 560.0;
    private const double ViewportShare = 0.5;

    public static double Clamp(double width)
    {
        // A non-finite width falls back to the default instead of reaching layout.
        if (!double.IsFinite(width))
        {
            return Default;
        }
        return Math.Clamp(width, Minimum, Maximum);
    }

    /// <summary>
    /// <see cref="Clamp"/> plus a viewport bound: the panel takes at most half the viewport,
    /// but never less than <see cref="Minimum"/>. A non-positive or non-finite viewport
    /// means "no canvas known yet", and the plain constants decide.
    /// </summary>
    public static double ClampToViewport(double width, double viewportWidth)
    {
        double basic = Clamp(width);
        if (!double.IsFinite(viewportWidth) || viewportWidth <= 0)
        {
            return basic;
        }
        // Example: an 800 viewport gives room 400; a 200 viewport gives 100, raised to 140, so
        // Minimum wins over the half-share.
        double room = Math.Max(Minimum, viewportWidth * ViewportShare);
        // The result may fall below a requested width but never exceeds Maximum, since basic is
        // already clamped.
        return Math.Min(basic, room);
    }

    /// <summary>One splitter move, delta in the panel's growth direction, clamped through
    /// <see cref="ClampToViewport"/>. Non-finite deltas contribute 0.</summary>
    public static double Resize(double current, double delta, double viewportWidth)
    {
        // A non-finite delta leaves the width unchanged rather than turning it into NaN; current
        // still passes through the clamp.
        double next = double.IsFinite(delta) ? current + delta : current;
        return ClampToViewport(next, viewportWidth);
    }
}
