using XView.Abstractions;
using XView.Render.Layout;
using XView.Render.Viewport;

namespace XView.App.Rendering;

/// <summary>
/// What the status bar needs to know about the frame just presented.
/// </summary>
/// <remarks>
/// <para>
/// Measured by the render loop and published to the window as a copied value, so the
/// status bar can repaint on the UI thread. Value equality answers "did anything change".
/// </para>
/// </remarks>
/// <param name="Title">Display string; not parsed downstream.</param>
/// <param name="CurrentIndex">0 based index of the open page; meaningful only when
/// <see cref="HasBook"/>.</param>
/// <param name="PageCount">Number of pages in the open book, 0 when no book is open.</param>
/// <param name="Mode">Reading mode currently in effect.</param>
/// <param name="Fit">Zoom mode currently in effect.</param>
/// <param name="Direction">Page turn direction.</param>
/// <param name="ZoomPercent">Resolved scale as a percentage, DPI correction included.</param>
/// <param name="FrameMilliseconds">Time the last presenting frame took, in milliseconds;
/// zero before any frame has carried a book.</param>
/// <param name="IsDeviceLost">The renderer's device is lost.</param>
public readonly record struct FrameStatus(
    string Title,
    int CurrentIndex,
    int PageCount,
    ViewModeKind Mode,
    FitMode Fit,
    ReadingDirection Direction,
    float ZoomPercent,
    double FrameMilliseconds,
    bool IsDeviceLost)
{
    /// <summary>The state before any frame has carried a book: every field at its
    /// quiet value.</summary>
    public static FrameStatus Empty { get; }
        = new(string.Empty, 0, 0, ViewModeKind.Single, FitMode.FitScreen,
            ReadingDirection.LeftToRight, 100, 0, false);

    /// <summary>
    /// Every init property below is part of LooksSameAs, so a new one must be added there too or
    /// its changes will never publish.
    /// </summary>
    public bool IsSwapPending { get; init; }

    public bool IsUnreadable { get; init; }

    public int PageWidth { get; init; }

    public int PageHeight { get; init; }

    public UserOrientation Orientation { get; init; }

    public bool IsRaster { get; init; }

    /// <summary>
    /// IsReading is compared for change but never set by the publisher's book path, so it stays
    /// false unless a caller sets it.
    /// </summary>
    public bool IsReading { get; init; }

    public bool HasPaintedContent { get; init; }

    /// <summary>
    /// Preview step and total are compared for change but never set by the publisher, so they stay
    /// zero unless a caller sets them.
    /// </summary>
    public int PreviewStep { get; init; }

    public int PreviewTotal { get; init; }

    /// <summary>
    /// Whether a book is open. Derived from <see cref="PageCount"/> rather than stored,
    /// so that no caller can publish a record that disagrees with itself.
    /// </summary>
    public bool HasBook => PageCount > 0;

    /// <summary>Whether there is anything to show: a book or a raster image.</summary>
    public bool HasContent => HasBook || IsRaster;

    /// <summary>
    /// The publisher's change test: every field the user can see in the status bar.
    /// <see cref="FrameMilliseconds"/> is deliberately left out: a frame time changes
    /// every sample and deciding on it would flood.
    /// </summary>
    public bool LooksSameAs(in FrameStatus other)
        => CurrentIndex == other.CurrentIndex
            && PageCount == other.PageCount
            && Mode == other.Mode
            && Fit == other.Fit
            && Direction == other.Direction
            && ZoomPercent == other.ZoomPercent
            && IsRaster == other.IsRaster
            && IsReading == other.IsReading
            && HasPaintedContent == other.HasPaintedContent
            && PreviewStep == other.PreviewStep
            && PreviewTotal == other.PreviewTotal
            && IsDeviceLost == other.IsDeviceLost
            && IsSwapPending == other.IsSwapPending
            && IsUnreadable == other.IsUnreadable
            && PageWidth == other.PageWidth
            && PageHeight == other.PageHeight
            && Orientation == other.Orientation
            && string.Equals(Title, other.Title, StringComparison.Ordinal);
}
