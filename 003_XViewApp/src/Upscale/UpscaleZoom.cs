namespace XView.App.Upscale;

using System;
using System.Globalization;

/// <summary>
/// How the three zoom boxes are rendered: at the same scale and the same centre, so
/// a comparison reads as cropping three files rather than showing three unrelated
/// close-ups.
/// </summary>
/// <remarks>
/// Scale is uniform on purpose — a per-axis zoom would stretch a page so a reader is
/// comparing width against height instead of quality. Scale is relative to fit
/// ("fit" is one), so zooming always starts from the whole page.
/// </remarks>
internal readonly record struct UpscaleZoom(
    double Scale,
    double PanX,
    double PanY)
{
    internal const double FitScale = 1.0;
    internal const double MaxScale = 8.0;
    private const double StepRatio = 1.25;

    internal static UpscaleZoom Fitted { get; } = new(1.0, 0.0, 0.0);

    internal bool IsFitted => Scale <= FitScale;

    /// <summary>
    /// The level as the reader sees it: 100% here is the whole page.
    /// </summary>
    internal string Describe() =>
        string.Create(CultureInfo.InvariantCulture, $"{Scale * 100.0:0}%");

    /// <summary>
    /// One wheel notch toward the pointer, keeping the pixel under it where it was.
    /// </summary>
    internal UpscaleZoom Stepped(
        int notches,
        double pointerX,
        double pointerY,
        double contentWidth,
        double contentHeight,
        double viewportWidth,
        double viewportHeight)
    {
        // Each notch multiplies by 1.25, so two notches from fit give 1.5625 (156%); the result is
        // held between fit and 8×.
        double scale = Math.Clamp(Scale * Math.Pow(StepRatio, notches), FitScale, MaxScale);
        // At either limit the scale no longer changes, and returning early keeps the pan from
        // drifting.
        if (Math.Abs(scale - Scale) < 0.0001)
        {
            return this;
        }

        double ratio = scale / Scale;
        // The pan is scaled about the pointer: at pointer 100, pan 0 and ratio 2, the pan becomes
        // -100, so the pixel under the pointer stays put.
        double panX = pointerX - ((pointerX - PanX) * ratio);
        double panY = pointerY - ((pointerY - PanY) * ratio);
        return new UpscaleZoom(scale, panX, panY)
            .Clamped(contentWidth, contentHeight, viewportWidth, viewportHeight);
    }

    internal UpscaleZoom Panned(
        double deltaX,
        double deltaY,
        double contentWidth,
        double contentHeight,
        double viewportWidth,
        double viewportHeight) =>
        new UpscaleZoom(Scale, PanX + deltaX, PanY + deltaY)
            .Clamped(contentWidth, contentHeight, viewportWidth, viewportHeight);

    /// <summary>
    /// Keeps the page over the viewport. A page smaller than the viewport cannot be
    /// panned: there is nothing outside it to pan towards, and sliding it around would
    /// make a fitted page look like one that had been enlarged.
    /// </summary>
    internal UpscaleZoom Clamped(double contentWidth, double contentHeight, double viewportWidth, double viewportHeight)
    {
        // The pan is limited to half the overflow: a page 1000 wide at 2× in a 1200 viewport may
        // move ±400; a page no wider than the viewport gets 0.
        double maxX = Math.Max(0.0, ((contentWidth * Scale) - viewportWidth) / 2.0);
        double maxY = Math.Max(0.0, ((contentHeight * Scale) - viewportHeight) / 2.0);
        return this with
        {
            PanX = Math.Clamp(PanX, -maxX, maxX),
            PanY = Math.Clamp(PanY, -maxY, maxY),
        };
    }
}
