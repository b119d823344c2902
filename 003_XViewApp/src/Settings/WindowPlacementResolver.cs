namespace XView.App.Settings;

/// <summary>
/// Turns a saved placement into one that fits today's displays. Monitor layouts change between
/// launches, so the raw saved numbers are a starting point, not an instruction.
/// </summary>
/// <remarks>
/// Pure logic — no Win32, no markup — so it is testable with hand-made work areas.
/// </remarks>
public static class WindowPlacementResolver
{
    /// <summary>
    /// The window's minimum width in logical pixels.
    /// </summary>
    public const int MinLogicalWidth = 480;

    /// <summary>The window's minimum height in logical pixels.</summary>
    public const int MinLogicalHeight = 360;

    /// <summary>
    /// How much of the rectangle must sit over a work area for that display to count as "its"
    /// monitor at all. A window showing less than this is reattached to the primary display
    /// rather than left floating off a vanished screen.
    /// </summary>
    public const double MinVisibleFraction = 0.3;

    /// <summary>
    /// Resolves <paramref name="saved"/> against <paramref name="displays"/>, or returns
    /// <c>null</c> when there is nothing to resolve — the caller falls back to its normal
    /// launch size. No saved placement and no displays are both "do nothing", not errors: a
    /// blank display list has no work area to resolve against, and the caller still has to be
    /// able to start at all.
    /// </summary>
    public static WindowPlacement? Resolve(WindowPlacement? saved, IReadOnlyList<DisplayWorkArea> displays)
    {
        // A null display list is a caller bug and throws; an empty one is handled below as
        // "nothing to resolve".
        ArgumentNullException.ThrowIfNull(displays);

        if (saved is null || displays.Count == 0)
        {
            return null;
        }

        PixelRect savedRect = saved.Bounds;
        // A zero-size rectangle has no overlap to measure and no size to rescale, so it is treated
        // like no saved placement.
        if (savedRect.IsEmpty)
        {
            return null;
        }

        DisplayWorkArea target = PickTarget(savedRect, displays, out bool monitorGone);
        // Example: captured at 1.0 and opening on a 1.5 display gives a ratio of 1.5, so a
        // 1000-pixel width becomes 1500.
        double ratio = ScaleRatio(saved.DpiScale, target.DpiScale);
        PixelRect sized = Resize(savedRect, target, ratio);
        PixelRect resolved = monitorGone
            ? sized.CenterIn(target.WorkArea)
            : Reposition(savedRect, sized, target.WorkArea, ratio);

        // Record the target monitor's scale when it is known, since that is what the window is
        // about to open on, and what the next load should compare against.
        double rescaledDpi = target.HasKnownScale ? target.DpiScale : saved.DpiScale;

        // A minimized state would reopen the window straight back out of sight.
        WindowShowState state = saved.State is WindowShowState.Minimized
            ? WindowShowState.Normal
            : saved.State;

        return WindowPlacement.FromBounds(resolved, rescaledDpi, state, saved.Unknown);
    }

    /// <summary>
    /// The monitor that should catch this window: the one it overlaps most. When no display
    /// overlaps it by at least <see cref="MinVisibleFraction"/>, the window's old monitor is gone
    /// and the primary display takes it instead — <paramref name="monitorGone"/> then selects
    /// centering rather than repositioning in place.
    /// </summary>
    private static DisplayWorkArea PickTarget(in PixelRect rect, IReadOnlyList<DisplayWorkArea> displays, out bool monitorGone)
    {
        long best = 0;
        // Stays -1 when no display overlaps at all, which falls through to the primary display.
        int bestIndex = -1;
        for (int i = 0; i < displays.Count; i++)
        {
            long overlap = rect.IntersectionAreaWith(displays[i].WorkArea);
            // Strictly greater, so on a tie the earlier display in enumeration order wins.
            if (overlap > best)
            {
                best = overlap;
                bestIndex = i;
            }
        }

        // Overlap is measured against the whole saved rectangle: a 1000×800 window needs at least
        // 240000 pixels over one work area to stay on it.
        if (bestIndex >= 0 && best >= (long)(rect.Area * MinVisibleFraction))
        {
            monitorGone = false;
            return displays[bestIndex];
        }

        monitorGone = true;
        return Primary(displays);
    }

    /// <summary>
    /// The primary-flagged display, or the first in enumeration order when none is flagged.
    /// </summary>
    private static DisplayWorkArea Primary(IReadOnlyList<DisplayWorkArea> displays)
    {
        for (int i = 0; i < displays.Count; i++)
        {
            if (displays[i].IsPrimary)
            {
                return displays[i];
            }
        }

        return displays[0];
    }

    /// <summary>
    /// Target scale over the saved one; 1 when either scale is unknown.
    /// </summary>
    private static double ScaleRatio(double savedScale, double targetScale) =>
        DisplayWorkArea.IsKnownScale(savedScale) && DisplayWorkArea.IsKnownScale(targetScale)
            ? targetScale / savedScale
            : 1;

    private static PixelRect Resize(in PixelRect savedRect, in DisplayWorkArea target, double ratio)
    {
        PixelRect workArea = target.WorkArea;

        // Example: 1001 × 1.25 = 1251.25 rounds to 1251; an exact half such as 1250.5 rounds up to
        // 1251.
        int targetWidth = (int)Math.Round(savedRect.Width * ratio, MidpointRounding.AwayFromZero);
        int targetHeight = (int)Math.Round(savedRect.Height * ratio, MidpointRounding.AwayFromZero);

        double dpi = target.HasKnownScale ? target.DpiScale : 1;
        // The minimum size is capped at the work area so the clamp below never gets a minimum
        // above its maximum on a small display.
        int minWidth = Math.Min((int)Math.Round(MinLogicalWidth * dpi), workArea.Width);
        int minHeight = Math.Min((int)Math.Round(MinLogicalHeight * dpi), workArea.Height);

        // Keeps the saved origin; the caller either centers the result or repositions it, so X and
        // Y here are only placeholders.
        return new PixelRect(savedRect.X, savedRect.Y,
            Math.Clamp(targetWidth, minWidth, workArea.Width),
            Math.Clamp(targetHeight, minHeight, workArea.Height));
    }

    /// <summary>
    /// Scales the window's offset from the work area's top-left by the ratio, then moves the
    /// window inside the work area.
    /// </summary>
    private static PixelRect Reposition(in PixelRect savedRect, in PixelRect sized, in PixelRect workArea, double ratio)
    {
        // The offset is taken from the chosen work area, so at ratio 1.5 a window 100 pixels right
        // of its left edge lands 150 pixels in.
        int offsetX = (int)Math.Round((savedRect.X - workArea.X) * ratio, MidpointRounding.AwayFromZero);
        int offsetY = (int)Math.Round((savedRect.Y - workArea.Y) * ratio, MidpointRounding.AwayFromZero);

        PixelRect placed = new(workArea.X + offsetX, workArea.Y + offsetY, sized.Width, sized.Height);
        // Runs after resizing so the final width and height are known when the window is pushed
        // back inside the work area.
        return placed.MoveInside(workArea);
    }
}
