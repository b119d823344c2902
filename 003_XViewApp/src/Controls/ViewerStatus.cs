/*
 * Immutable snapshot of a viewer's state: open archive, page position and size, zoom, layout
 * modes, navigation availability and window flags.
 */
using XView.Abstractions;
using XView.Render.Layout;
using XView.Render.Viewport;

namespace XView.App.Controls;

/// <summary>
/// As a readonly record struct it has value equality, so two statuses compare equal only when every
/// one of these fields matches.
/// </summary>
public readonly record struct ViewerStatus(
    string ArchiveName,
    int CurrentPage,
    int PageCount,
    int PageWidth,
    int PageHeight,
    float ZoomPercent,
    bool IsRaster,
    bool IsTiffFile,
    bool IsReading,
    int PreviewStep,
    int PreviewTotal,
    ViewModeKind Mode,
    ReadingDirection Direction,
    FitMode Fit,
    UserOrientation Orientation,
    bool CanGoPreviousPage,
    bool CanGoNextPage,
    bool HasPreviousFile,
    bool HasNextFile,
    bool IsFullScreen,
    bool IsAlwaysOnTop,
    bool IsBusy,
    bool IsPageUnreadable);
