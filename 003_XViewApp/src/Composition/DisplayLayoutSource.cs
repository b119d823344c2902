/*
 * Lists every display's work area in pixels, its DPI scale and whether it is primary; the
 * constructor only records a startup trace mark.
 */
using Microsoft.UI.Windowing;
using XView.App.Diagnostics;
using XView.App.Settings;

namespace XView.App.Composition;

// The display-configuration source behind window-placement validation: every work area plus its
// own measured DPI scale.
internal sealed class DisplayLayoutSource : IDisplayLayoutSource
{
    public DisplayLayoutSource()
    {
        StartupTrace.Mark("pre-xaml");
    }

    public IReadOnlyList<DisplayWorkArea> GetWorkAreas()
    {
        IReadOnlyList<DisplayArea> areas = DisplayArea.FindAll();
        // With no display areas found, an empty array is returned rather than a zero-length
        // allocation.
        if (areas.Count == 0)
        {
            return Array.Empty<DisplayWorkArea>();
        }

        var result = new DisplayWorkArea[areas.Count];
        for (int i = 0; i < areas.Count; i++)
        {
            DisplayArea area = areas[i];
            var work = area.WorkArea;
            // The scale is sampled at the work area's center, e.g. (0,0,1920,1040) probes point
            // (960,520); an unreadable DPI yields NaN, not zero.
            result[i] = new DisplayWorkArea(
                new PixelRect(work.X, work.Y, work.Width, work.Height),
                MonitorScale.OfPoint(work.X + (work.Width / 2), work.Y + (work.Height / 2)),
                area.IsPrimary);
        }

        return result;
    }
}
