/*
 * Holds the orientation, interpolation and brightness that FrameRenderer applies to every page it
 * draws; both factories use linear interpolation and neutral brightness.
 */
using XView.Render.Backend;
using XView.Render.Viewport;

namespace XView.Render.Frames
{
    /// <summary>Viewer-owned derived presentation dimensions consumed by frame composition.</summary>
    public readonly record struct FrameAppearance(
        UserOrientation Orientation,
        InterpolationQuality Interpolation,
        PageBrightness Brightness)
    {
        public static FrameAppearance Default =>
            new(UserOrientation.None, InterpolationQuality.Linear, PageBrightness.Neutral);

        /// <summary>
        /// Only the orientation differs from Default.
        /// </summary>
        public static FrameAppearance Of(UserOrientation orientation) =>
            new(orientation, InterpolationQuality.Linear, PageBrightness.Neutral);
    }
}
