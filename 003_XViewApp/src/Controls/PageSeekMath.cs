namespace XView.App.Controls;

// Pointer and wheel geometry for the stage's auto-hiding page thumb.
internal static class PageSeekMath {
    // Maps an offset along the track to a page in 1...N: one division, rounded, clamped.
    public static int FromPosition(double x, double width, int pageCount) {
        if (pageCount <= 0 || !double.IsFinite(width) || width <= 0d) {
            return 0;
        }

        // A non-finite offset counts as the track start; the ratio is held to 0...1 before
        // scaling.
        double ratio = Math.Clamp(double.IsFinite(x) ? x / width : 0d, 0d, 1d);
        // Example: x 150, width 300, 11 pages gives ratio 0.5, 0.5 × 10 = 5, page 6.
        return 1 + (int)Math.Round(ratio * (pageCount - 1), MidpointRounding.AwayFromZero);
    }

    // The wheel moves one page per click, 120 per notch. A single event can read as a multiple of
    // 120, so the magnitude is the click count; the sign is the turn's direction. The result is
    // 0 (left alone) or a target already clamped to 1...pageCount.
    public static int FromWheel(int currentPage, int pageCount, int wheelDelta) {
        if (pageCount <= 0 || wheelDelta == 0) {
            return 0;
        }

        // Deltas under one notch, such as 40, still move one page.
        int clicks = Math.Max(1, Math.Abs(wheelDelta) / 120);
        // A positive delta moves toward page 1.
        int direction = wheelDelta > 0 ? -1 : 1;
        return Math.Clamp(currentPage + direction * clicks, 1, pageCount);
    }
}
