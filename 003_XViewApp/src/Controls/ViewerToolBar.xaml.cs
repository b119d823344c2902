/*
 * Forwards toolbar clicks to an optional IViewerCommands sink. It watches a ViewerState to refresh
 * tooltips and to show or dismiss a fading page-position bar. Pointer drags, clicks and wheel
 * turns over the bar's seek surface become page jumps. Each state change feeds the previous and
 * current status to NavigationProgressTrigger, then updates the bar, the thumb and the
 * blocked-reason tooltips. A left press starts a drag only if pointer capture succeeds; release,
 * capture loss or unload ends it.
 */
using System.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Shapes;
using XView.Abstractions;
using XView.App.Input;
using XView.App.Overlays;
using XView.Render.Layout;
using XView.Render.Viewport;

namespace XView.App.Controls;

public sealed partial class ViewerToolBar : UserControl
{
    private IViewerCommands? _commands;
    private ViewerState? _state;
    /// <summary>
    /// Last status handed to NavigationProgressTrigger.Observe by ref, so the trigger can compare
    /// against it and replace it.
    /// </summary>
    private ViewerStatus _previousStatus = default!;
    /// <summary>
    /// Hold and fade durations given to the position bar's FadeAway, one second each.
    /// </summary>
    private static readonly TimeSpan PositionHold = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan PositionFade = TimeSpan.FromSeconds(1);
    private readonly FadeAway _positionFade;
    /// <summary>
    /// True only while the seek surface holds pointer capture from a left-button press.
    /// </summary>
    private bool _seekingPosition;
    /// <summary>
    /// Last page sent with GoToPage during a drag. Zero means none yet, so the first valid page
    /// always navigates.
    /// </summary>
    private int _lastSeekPage;

    public ViewerToolBar()
    {
        InitializeComponent();
        // PositionBar exists only after InitializeComponent, so the fader is built here.
        _positionFade = new FadeAway(PositionBar, PositionHold, PositionFade);
        ApplyShortcutTips();
        ApplyCapabilityTips();
        // Unloading detaches from the state so the toolbar no longer receives its PropertyChanged
        // events.
        Unloaded += OnUnloaded;
    }

    public IViewerCommands? Commands
    {
        get => _commands;
        set => _commands = value;
    }

    public ViewerState? State
    {
        get => _state;
        set
        {
            // Reassigning the same instance would otherwise subscribe the handler a second time.
            if (ReferenceEquals(_state, value)) return;
            if (_state is not null) _state.PropertyChanged -= OnStatePropertyChanged;
            _state = value;
            if (_state is not null)
            {
                _state.PropertyChanged += OnStatePropertyChanged;
                // Seeding the previous status from the new state means the trigger compares later
                // changes against this state, not the old one.
                _previousStatus = _state.Status;
            }
            else _previousStatus = default;
            _positionFade.Dismiss();
            // Refreshes the compiled x:Bind bindings so they read the new state, then recomputes
            // the tips that depend on it.
            Bindings.Update();
            ApplyCapabilityTips();
        }
    }

    /// <summary>
    /// Falls back to left-to-right when no state is attached.
    /// </summary>
    private ReadingDirection CurrentDirection => _state?.Status.Direction ?? ReadingDirection.LeftToRight;

    private void OnOpenFileClick(object sender, RoutedEventArgs e) => _commands?.OpenFile();
    private void OnPreviousFileClick(object sender, RoutedEventArgs e) => _commands?.OpenPreviousFile();
    private void OnNextFileClick(object sender, RoutedEventArgs e) => _commands?.OpenNextFile();
    private void OnFolderListClick(object sender, RoutedEventArgs e) => _commands?.ToggleFolderList();
    private void OnFirstPageClick(object sender, RoutedEventArgs e) => _commands?.GoToFirstPage();
    private void OnPreviousPageClick(object sender, RoutedEventArgs e) => _commands?.GoToPreviousPage();
    private void OnNextPageClick(object sender, RoutedEventArgs e) => _commands?.GoToNextPage();
    private void OnLastPageClick(object sender, RoutedEventArgs e) => _commands?.GoToLastPage();

    private void OnSinglePageClick(object sender, RoutedEventArgs e)
    {
        Recheck(sender);
        // Single-page mode keeps the current direction, while the spread and continuous handlers
        // each fix their own direction.
        _commands?.SetViewMode(ViewModeKind.Single, CurrentDirection);
    }

    private void OnSpreadClick(object sender, RoutedEventArgs e)
    {
        Recheck(sender);
        _commands?.SetViewMode(ViewModeKind.Spread, ReadingDirection.LeftToRight);
    }

    private void OnSpreadRightToLeftClick(object sender, RoutedEventArgs e)
    {
        Recheck(sender);
        _commands?.SetViewMode(ViewModeKind.Spread, ReadingDirection.RightToLeft);
    }

    private void OnContinuousClick(object sender, RoutedEventArgs e)
    {
        Recheck(sender);
        _commands?.SetViewMode(ViewModeKind.Webtoon, ReadingDirection.TopToBottom);
    }

    private void OnFitWindowClick(object sender, RoutedEventArgs e)
    {
        Recheck(sender);
        _commands?.SetFitMode(FitMode.FitScreen);
    }

    private void OnFitWidthClick(object sender, RoutedEventArgs e)
    {
        Recheck(sender);
        _commands?.SetFitMode(FitMode.FitWidth);
    }

    private void OnFitHeightClick(object sender, RoutedEventArgs e)
    {
        Recheck(sender);
        _commands?.SetFitMode(FitMode.FitHeight);
    }

    private void OnOriginalSizeClick(object sender, RoutedEventArgs e)
    {
        Recheck(sender);
        _commands?.SetFitMode(FitMode.Original);
    }

    private void OnZoomOutClick(object sender, RoutedEventArgs e) => _commands?.ZoomOut();
    private void OnZoomInClick(object sender, RoutedEventArgs e) => _commands?.ZoomIn();
    private void OnRotateClockwiseClick(object sender, RoutedEventArgs e) => _commands?.RotateClockwise();
    private void OnRotateCounterClockwiseClick(object sender, RoutedEventArgs e) => _commands?.RotateCounterClockwise();
    private void OnRotateHalfTurnClick(object sender, RoutedEventArgs e) => _commands?.RotateHalfTurn();
    private void OnFullScreenClick(object sender, RoutedEventArgs e) => _commands?.ToggleFullScreen();
    private void OnAlwaysOnTopClick(object sender, RoutedEventArgs e) => _commands?.ToggleAlwaysOnTop();

    /// <summary>
    /// Clicking an already checked AppBarToggleButton unchecks it before Click runs; forcing it
    /// back keeps the chosen mode shown as selected.
    /// </summary>
    private static void Recheck(object sender)
    {
        if (sender is AppBarToggleButton toggle) toggle.IsChecked = true;
    }

    /// <summary>
    /// Sets plain shortcut tips. ApplyCapabilityTips then overwrites the rotate and multi-page ones
    /// with versions that can carry a blocked reason.
    /// </summary>
    private void ApplyShortcutTips()
    {
        SetTip(OpenButton, InputCommand.OpenFile);
        SetTip(PreviousFileButton, InputCommand.PreviousFile);
        SetTip(NextFileButton, InputCommand.NextFile);
        SetTip(FolderListButton, InputCommand.ToggleFolderList);
        SetTip(FirstPageButton, InputCommand.FirstPage);
        SetTip(PreviousPageButton, InputCommand.PreviousPage);
        SetTip(NextPageButton, InputCommand.NextPage);
        SetTip(LastPageButton, InputCommand.LastPage);
        SetTip(SinglePageToggle, InputCommand.ViewSingle);
        SetTip(SpreadToggle, InputCommand.ViewSpread);
        SetTip(SpreadRightToLeftToggle, InputCommand.ViewSpreadRightToLeft);
        SetTip(ContinuousToggle, InputCommand.ViewContinuous);
        SetTip(FitWindowToggle, InputCommand.FitWindow);
        SetTip(FitWidthToggle, InputCommand.FitWidth);
        SetTip(FitHeightToggle, InputCommand.FitHeight);
        SetTip(OriginalSizeToggle, InputCommand.OriginalSize);
        SetTip(ZoomOutButton, InputCommand.ZoomOut);
        SetTip(ZoomInButton, InputCommand.ZoomIn);
        SetTip(RotateClockwiseButton, InputCommand.RotateClockwise);
        SetTip(RotateCounterClockwiseButton, InputCommand.RotateCounterClockwise);
        SetTip(RotateHalfTurnButton, InputCommand.RotateHalfTurn);
        SetTip(FullScreenToggle, InputCommand.ToggleFullscreen);
    }

    private void ApplyCapabilityTips()
    {
        // With no state, every rotate and multi-page tip reports that nothing is open.
        var rotateReason = _state is null ? ViewerCapability.NothingOpen : _state.RotateBlockedReason;
        SetTip(RotateClockwiseButton, InputCommand.RotateClockwise, rotateReason);
        SetTip(RotateCounterClockwiseButton, InputCommand.RotateCounterClockwise, rotateReason);
        SetTip(RotateHalfTurnButton, InputCommand.RotateHalfTurn, rotateReason);
        var multiReason = _state is null ? ViewerCapability.NothingOpen : _state.MultiPageBlockedReason;
        SetTip(SpreadToggle, InputCommand.ViewSpread, multiReason);
        SetTip(SpreadRightToLeftToggle, InputCommand.ViewSpreadRightToLeft, multiReason);
        SetTip(ContinuousToggle, InputCommand.ViewContinuous, multiReason);
    }

    private void OnStatePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        var status = _state?.Status ?? default;
        var pageChanged = NavigationProgressTrigger.Observe(ref _previousStatus, in status);
        // The bar is revealed only for a page change outside full screen.
        var revealed = !status.IsFullScreen && pageChanged;
        // Dismissing wins over revealing while the viewer is busy or has no pages.
        if (status.IsBusy || status.PageCount <= 0) _positionFade.Dismiss();
        else if (revealed) _positionFade.Show();
        // The thumb is visible only while the pointer is over the surface or the wheel was used,
        // so it is repositioned only then.
        if (PositionThumb.Visibility == Visibility.Visible) PlacePositionThumb(status.CurrentPage, status.PageCount);
        ApplyCapabilityTips();
    }

    private void OnPositionSeekEntered(object sender, PointerRoutedEventArgs e)
    {
        if (_state is null || !_state.HasBook) return;
        // Holding keeps the bar from fading while the pointer rests on it.
        _positionFade.Hold();
        PositionThumb.Visibility = Visibility.Visible;
        PlacePositionThumb(_state.Status.CurrentPage, _state.Status.PageCount);
    }

    private void OnPositionSeekExited(object sender, PointerRoutedEventArgs e)
    {
        // During a drag the pointer can leave the surface, and the thumb must stay visible until
        // release.
        if (_seekingPosition) return;
        PositionThumb.Visibility = Visibility.Collapsed;
        // Restarts the fade once the pointer leaves, as long as a book is open.
        if (_state?.HasBook == true) _positionFade.Show();
    }

    private void OnPositionSeekPressed(object sender, PointerRoutedEventArgs e)
    {
        // Only a left-button press over an open book starts seeking.
        if (_state is null || !_state.HasBook || !e.GetCurrentPoint(PositionSeekSurface).Properties.IsLeftButtonPressed) return;
        _seekingPosition = PositionSeekSurface.CapturePointer(e.Pointer);
        _lastSeekPage = 0;
        // Seeking at once makes a simple click jump to the clicked page.
        SeekToPointer(e);
        e.Handled = true;
    }

    private void OnPositionSeekMoved(object sender, PointerRoutedEventArgs e)
    {
        if (!_seekingPosition) return;
        SeekToPointer(e);
        e.Handled = true;
    }

    private void OnPositionSeekReleased(object sender, PointerRoutedEventArgs e)
    {
        if (!_seekingPosition) return;
        // Seeks one last time at the release point before giving up capture.
        SeekToPointer(e);
        PositionSeekSurface.ReleasePointerCapture(e.Pointer);
        _seekingPosition = false;
        e.Handled = true;
    }

    /// <summary>
    /// Capture lost some other way ends the drag without a final seek.
    /// </summary>
    private void OnPositionSeekCaptureLost(object sender, PointerRoutedEventArgs e) => _seekingPosition = false;

    private void OnPositionSeekWheel(object sender, PointerRoutedEventArgs e)
    {
        if (_state is null || !_state.HasBook) return;
        var properties = e.GetCurrentPoint(PositionSeekSurface).Properties;
        // Turns the wheel delta into a target page. Navigation happens only for a positive page
        // that differs from the current one.
        var page = PageSeekMath.FromWheel(_state.Status.CurrentPage, _state.Status.PageCount, properties.MouseWheelDelta);
        if (page > 0 && page != _state.Status.CurrentPage) _commands?.GoToPage(page);
        _positionFade.Hold();
        PositionThumb.Visibility = Visibility.Visible;
        // The thumb follows the computed page even when no navigation happened; PlacePositionThumb
        // clamps it into range.
        PlacePositionThumb(page, _state.Status.PageCount);
        e.Handled = true;
    }

    private void SeekToPointer(PointerRoutedEventArgs e)
    {
        if (_state is null || !_state.HasBook) return;
        // Maps the pointer's X position across the surface's width to a page number.
        var page = PageSeekMath.FromPosition(e.GetCurrentPoint(PositionSeekSurface).Position.X, PositionSeekSurface.ActualWidth, _state.Status.PageCount);
        PlacePositionThumb(page, _state.Status.PageCount);
        // The thumb moves on every pointer event, but GoToPage is sent only when the page differs
        // from the last one sent, so a drag within one page sends it once.
        if (page > 0 && page != _lastSeekPage)
        {
            _lastSeekPage = page;
            _commands?.GoToPage(page);
        }
    }

    private void PlacePositionThumb(int page, int pageCount)
    {
        // Skips placement when there are no pages or the surface has not been laid out yet.
        if (pageCount <= 0 || PositionSeekSurface.ActualWidth <= 0) return;
        // Page 1 maps to 0 and the last page to 1. With 5 pages, page 3 gives (3-1)/(5-1) = 0.5. A
        // single page is fixed at 0 to avoid dividing by zero.
        var ratio = pageCount == 1 ? 0.0 : (Math.Clamp(page, 1, pageCount) - 1.0) / (pageCount - 1);
        // Centres the thumb on the ratio. A 200-wide surface, ratio 0.5 and a 10-wide thumb give
        // left = 100 - 5 = 95.
        Canvas.SetLeft(PositionThumb, ratio * PositionSeekSurface.ActualWidth - PositionThumb.Width / 2);
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _seekingPosition = false;
        // Clears the field directly rather than through the State setter, so no binding update or
        // tip refresh runs during unload.
        if (_state is not null)
        {
            _state.PropertyChanged -= OnStatePropertyChanged;
            _state = null;
        }
    }

    private static void SetTip(FrameworkElement element, InputCommand command, string? blockedReason = null)
    {
        var name = AutomationProperties.GetName(element);
        var shortcut = KeyMap.Describe(command);
        // The shortcut is appended in parentheses only when KeyMap has one. Name N and shortcut S
        // give "N (S)", otherwise just N.
        var narrated = shortcut.Length > 0 ? $"{name} ({shortcut})" : name;
        // ViewerCapability.Describe combines the narrated text with the blocked reason, if any, to
        // form the tooltip.
        ToolTipService.SetToolTip(element, ViewerCapability.Describe(narrated, blockedReason));
    }
}
