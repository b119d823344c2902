/*
 * Turns a ViewerStatus value into bindable properties for the chrome: mode and fit flags,
 * capability checks and display text. Apply stores a new status only when it differs, then raises
 * one PropertyChanged with an empty name, which by the INotifyPropertyChanged convention tells
 * listeners that every property changed. Each derived property is recomputed from _status on read.
 * IsToolBarPinned is the one independently settable value and raises its own named notification.
 * The Can* flags are true exactly when the matching ViewerCapability reason is null.
 */
using System;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml;
using XView.Abstractions;
using XView.App.Chrome;
using XView.Render.Layout;

namespace XView.App.Controls;

public sealed class ViewerState : ObservableObject
{
    private ViewerStatus _status;
    /// <summary>
    /// Starts pinned, so ViewerChrome treats the toolbar as pinned until it is explicitly unpinned.
    /// </summary>
    private bool _isToolBarPinned = true;
    /// <summary>
    /// Shared empty-name args, the conventional signal that all properties changed.
    /// </summary>
    private static readonly PropertyChangedEventArgs AllProperties = new(string.Empty);

    public ViewerStatus Status => _status;

    public bool IsToolBarPinned
    {
        get => _isToolBarPinned;
        set => SetProperty(ref _isToolBarPinned, value);
    }

    public bool HasBook => _status.PageCount > 0;

    /// <summary>
    /// Unlike HasBook, this is also true for a raster image that reports zero pages.
    /// </summary>
    public bool HasContent => _status.PageCount > 0 || _status.IsRaster;

    /// <summary>Why rotation cannot run, or null when it can.</summary>
    public string? RotateBlockedReason => ViewerCapability.RotateBlockedReason(HasContent, _status.IsRaster);

    public bool CanRotate => RotateBlockedReason is null;

    /// <summary>Why recompression cannot run, or null when it can.</summary>
    public string? RecompressBlockedReason =>
        ViewerCapability.RecompressBlockedReason(HasContent, _status.IsRaster, _status.IsTiffFile);

    public bool CanRecompress => RecompressBlockedReason is null;

    public string? MultiPageBlockedReason =>
        ViewerCapability.MultiPageBlockedReason(_status.IsRaster, _status.PageCount);

    public bool CanUseMultiPageView => MultiPageBlockedReason is null;

    public bool CanGoPreviousPage => _status.CanGoPreviousPage;

    public bool CanGoNextPage => _status.CanGoNextPage;

    public bool HasPreviousFile => _status.HasPreviousFile;

    public bool HasNextFile => _status.HasNextFile;

    public bool IsFullScreen => _status.IsFullScreen;

    public bool IsAlwaysOnTop => _status.IsAlwaysOnTop;

    /// <summary>
    /// The busy indicator is driven by opacity, 1 or 0, rather than visibility.
    /// </summary>
    public double BusyOpacity => _status.IsBusy ? 1 : 0;

    /// <summary>
    /// NaN rather than 0 marks that there is no page when no book is open.
    /// </summary>
    public double PageNumber => HasBook ? _status.CurrentPage : double.NaN;

    /// <summary>
    /// Floored at 1, so a bound range keeps a valid maximum even with zero pages.
    /// </summary>
    public double PageMaximum => Math.Max(1, _status.PageCount);

    public string PageNumberText => HasBook ? $"{_status.CurrentPage}" : "—";

    public string PageCountText => HasBook ? $"/ {_status.PageCount}" : "/ —";

    public double PagePosition => HasBook ? _status.CurrentPage : 0;

    public bool IsSinglePage => _status.Mode == ViewModeKind.Single;

    /// <summary>
    /// A spread splits into two flags by direction, so each toggle binds to one boolean; any
    /// direction other than RightToLeft counts as a plain spread.
    /// </summary>
    public bool IsSpread => _status.Mode == ViewModeKind.Spread
        && _status.Direction != ReadingDirection.RightToLeft;

    public bool IsSpreadRightToLeft => _status.Mode == ViewModeKind.Spread
        && _status.Direction == ReadingDirection.RightToLeft;

    public bool IsContinuous => _status.Mode == ViewModeKind.Webtoon;

    public bool IsFitWindow => _status.Fit == Render.Viewport.FitMode.FitScreen;

    public bool IsFitWidth => _status.Fit == Render.Viewport.FitMode.FitWidth;

    public bool IsFitHeight => _status.Fit == Render.Viewport.FitMode.FitHeight;

    public bool IsOriginalSize => _status.Fit == Render.Viewport.FitMode.Original;

    public string PageText => HasBook ? $"{_status.CurrentPage} / {_status.PageCount}" : "— / —";

    /// <summary>"1437 × 2048", or a dash when nothing is open.</summary>
    public string PageSizeText => _status.PageWidth > 0 && _status.PageHeight > 0
        ? $"{_status.PageWidth} × {_status.PageHeight}"
        : "—";

    /// <summary>
    /// The "0.#" format keeps one optional decimal: 125.25 shows as "125.3%" and 100 as "100%".
    /// </summary>
    public string ZoomText => $"{_status.ZoomPercent:0.#}%";

    /// <summary>
    /// For a raster image this text replaces the mode text whatever Mode holds.
    /// </summary>
    public string ViewModeText => _status.IsRaster
        ? RasterModeText()
        : _status.Mode switch
        {
            ViewModeKind.Spread => IsSpreadRightToLeft ? "두 쪽 · 오른쪽부터" : "두 쪽",
            ViewModeKind.Webtoon => "연속 세로",
            _ => "낱쪽"
        };

    /// <summary>
    /// Names the handling of a huge image, and shows the refinement progress
    /// while it runs.
    /// </summary>
    private string RasterModeText()
    {
        // Progress appears only while steps remain: step 3 of 5 shows "3/5", while step 0 or step
        // 5 of 5 falls through to the reading or plain text.
        if (_status.PreviewStep > 0 && _status.PreviewTotal > _status.PreviewStep)
        {
            return $"거대 이미지 · 정련 중 {_status.PreviewStep}/{_status.PreviewTotal}";
        }

        return _status.IsReading ? "거대 이미지 · 읽는 중" : "거대 이미지";
    }

    /// <summary>A page could not be decoded.</summary>
    public bool IsPageUnreadable => _status.IsPageUnreadable;

    public Visibility PageIssueVisibility => _status.IsPageUnreadable ? Visibility.Visible : Visibility.Collapsed;

    public string ArchiveText => string.IsNullOrWhiteSpace(_status.ArchiveName) ? "열린 책 없음" : _status.ArchiveName;

    public void Apply(in ViewerStatus status)
    {
        // Relies on ViewerStatus equality, so re-applying an unchanged status raises nothing. The
        // in parameter passes the value by readonly reference.
        if (_status == status)
        {
            return;
        }

        _status = status;
        OnPropertyChanged(AllProperties);
    }
}
