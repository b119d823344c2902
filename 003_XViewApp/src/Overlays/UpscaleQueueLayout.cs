/*
 * Caps the upscale queue panel's height to the host space below its top margin, never below a
 * minimum.
 */
namespace XView.App.Overlays;

internal static class UpscaleQueueLayout
{
    internal const double BottomGap = 16.0;
    internal const double MinimumHeight = 160.0;

    internal static double MaxPanelHeight(double hostHeight, double marginTop)
    {
        if (double.IsNaN(hostHeight) || hostHeight <= 0.0)
        {
            return MinimumHeight;
        }

        // Negative margins count as zero; host 600 with margin 40 gives 544.
        double available = hostHeight - Math.Max(0.0, marginTop) - BottomGap;
        return Math.Max(MinimumHeight, available);
    }
}
