/*
 * Handles pointer, wheel, double-tap and drag-drop input on the viewer, the image-quality panel
 * and its edge launcher, the open-progress display, screen mirroring and raster recompression.
 * WirePointerInput routes pointer events from Root into handlers. These keep _panning and
 * _pointerAnchor in step, post PanBy deltas while the left button is held, and turn wheel notches
 * into zoom or mapped commands. Interactive recompression surveys the file off the UI thread, asks
 * through a dialog, then writes with progress notices; _recompressing holds its cancellation.
 * Queued recompression adds jobs to _recompressJobs and indexes them by full path in
 * _recompressByPath. One drain loop, tracked by _recompressQueueRunning, runs the jobs in turn.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using WinRT.Interop;
using XView.App.Batch;
using XView.App.Compare;
using XView.App.Controls;
using XView.App.Diagnostics;
using XView.App.Dialogs;
using XView.App.Display;
using XView.App.Input;
using XView.App.Menu;
using XView.App.Overlays;
using XView.App.Rendering;
using XView.App.Upscale;
using XView.Core.Geo;
using XView.Core.Raster;

namespace XView.App;

public sealed partial class MainWindow
{
    private void OnHelpOverlayClosed(object? sender, EventArgs e)
    {
        // 닫히면 키 입력을 뷰어로 돌려보내 키보드 내비게이션을 잇는다.
        Root.Focus(FocusState.Programmatic);
    }

    private void OnImageQualityChanged(object? sender, EventArgs e)
    {
        // Each change from the panel is applied at once with the panel's current values.
        ApplyImageQuality(QualityPanel.Current);
    }

    private void OnImageQualityDropDownClosed(object? sender, EventArgs e)
    {
        // Focus is enqueued rather than set now, so it runs after the current dispatcher work,
        // which includes the drop-down's own closing.
        DispatcherQueue.TryEnqueue(() => Root.Focus(FocusState.Programmatic));
    }

    /// <summary>
    /// Writes the panel's values into the open CBZ/ZIP, so they travel with the file. The book
    /// holds its archive open, so it is let go first and opened again at the same page.
    /// </summary>
    private void OnImageQualitySaveToFileRequested(object? sender, EventArgs e) => _ = SaveImagePreferencesToFileAsync();

    private async Task SaveImagePreferencesToFileAsync()
    {
        // Guards against re-entry: a second request while a save is in progress is ignored.
        if (_savingImagePreferences)
        {
            return;
        }

        string? path = _currentBookPath;
        if (path is null || !XView.App.Settings.ArchiveImagePreferences.Supports(path))
        {
            Notify("CBZ/ZIP 파일에서만 파일 자체에 저장할 수 있습니다.");
            return;
        }

        XView.App.Settings.ImagePreferences image = QualityPanel.Current;
        // The page is read now, before the book is released, so the reopen can return to it.
        int page = _lastStatus.CurrentIndex;
        _savingImagePreferences = true;
        try
        {
            // When a book is open it is disposed first, so its archive is no longer held open
            // while Write changes the file.
            if (TakeOpenBook() is { } book)
            {
                await book.DisposeAsync().ConfigureAwait(true);
            }

            try
            {
                // The write runs on the thread pool under the window-closing token. A cancellation
                // throws OperationCanceledException, which the outer catch swallows, so the book
                // is not reopened.
                await Task.Run(() => XView.App.Settings.ArchiveImagePreferences.Write(path, image), _closing.Token)
                    .ConfigureAwait(true);
                // The remembered preferences change only after a successful write. Exception types
                // other than the three caught below propagate out of the method.
                _bookImagePreferences = image;
                Notify("화질 설정을 파일 안에 저장했습니다. 다른 컴퓨터에서 열어도 그대로입니다.");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                Notify("화질 설정을 파일에 저장하지 못했습니다: " + ex.Message);
            }

            // Reopened whether or not the write worked, since the render loop has let go of the
            // book; OnFirstPagePainted returns to the page.
            _reopenPageAfterImageSave = page;
            // reportOpening is false, so the reopen is a quiet return to the same book.
            BeginOpen(path, OpenOrigin.Internal, reportOpening: false);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            _savingImagePreferences = false;
        }
    }

    /// <summary>The quality launcher appears near the left or right edge of the view and hides again after a pause.</summary>
    private void InitializeImageQualityLauncher()
    {
        // Subscribes the hide handler; calling this more than once would attach the handler again.
        _qualityLauncherHideTimer.Tick += OnQualityLauncherHideTick;
    }

    /// <summary>
    /// Shows the launcher while the pointer is within <see cref="QualityLauncherProximity"/> of
    /// either edge of the view, on that edge; elsewhere it starts the hide delay.
    /// </summary>
    private void ObserveImageQualityLauncher(Windows.Foundation.Point position)
    {
        // Example: with a width of 1000, a point at X = 990 counts as near the right edge whenever
        // the proximity is at least 10. If the view is narrower than twice the proximity, both
        // tests can hold and the left edge wins below.
        double width = Viewport.ActualWidth;
        bool inside = position.X >= 0 && position.X <= width && position.Y >= 0 && position.Y <= Viewport.ActualHeight;
        bool nearLeft = position.X <= QualityLauncherProximity;
        bool nearRight = position.X >= width - QualityLauncherProximity;
        // Nothing to adjust without a picture, and the open panel or a comparison has no use for it.
        if (inside && (nearLeft || nearRight) && _lastStatus.HasContent && !QualityPanel.IsOpen
            && UpscaleCompareOverlay.Visibility != Visibility.Visible)
        {
            _qualityLauncherHideTimer.Stop();
            QualityLauncherButton.HorizontalAlignment = nearLeft ? HorizontalAlignment.Left : HorizontalAlignment.Right;
            QualityLauncherButton.Visibility = Visibility.Visible;
            return;
        }

        // The timer starts only if it is not already running, so the hide delay counts from the
        // first move away from the edges; later moves do not push it back.
        if (QualityLauncherButton.Visibility == Visibility.Visible && !_qualityLauncherHideTimer.IsEnabled)
        {
            _qualityLauncherHideTimer.Start();
        }
    }

    private void OnQualityLauncherHideTick(object? sender, object e)
    {
        // Stopping the timer in its own tick makes the hide run once.
        _qualityLauncherHideTimer.Stop();
        QualityLauncherButton.Visibility = Visibility.Collapsed;
    }

    private void OnQualityLauncherClick(object sender, RoutedEventArgs e)
    {
        // Hides the launcher and cancels any pending hide before opening the panel.
        _qualityLauncherHideTimer.Stop();
        QualityLauncherButton.Visibility = Visibility.Collapsed;
        ShowImageQuality();
    }

    /// <summary>
    /// A double-click on the picture runs what the mouse table gives it (full screen).
    /// </summary>
    private void OnViewportDoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        // The double-tap is ignored while a modal is open, when it lands outside the viewport, or
        // when the mouse table has no double-click binding for the current modifiers.
        if (ModalGate.IsOpen || !IsViewportPress(e.OriginalSource as DependencyObject)
            || !MouseBindings.TryResolveButton(MouseButton.Left, ModifierState.Current(), isDoubleClick: true, out Input.InputCommand action))
        {
            return;
        }

        e.Handled = true;
        Execute(action);
    }

    private void OnPointerWheel(object sender, PointerRoutedEventArgs e)
    {
        if (IsInsideShellInteractiveOverlay(e.OriginalSource as DependencyObject))
        {
            // 오버레이는 스스로 스크롤한다. 휠을 뷰어까지 전달하지 않는다.
            return;
        }

        if (_loop is null)
        {
            return;
        }

        PointerPoint point = e.GetCurrentPoint(SwapPanel);
        e.Handled = true;

        if (point.Properties.IsHorizontalMouseWheel)
        {
            // 가로 휠은 어떤 행동에도 묶이지 않았다. 뷰를 흔들지 않고 그대로 삼킨다.
            return;
        }

        // One notch reports 120, so a delta of -240 becomes -2 steps. The sign gives the
        // direction, and devices that send smaller deltas give fractional steps.
        float steps = point.Properties.MouseWheelDelta / 120f;
        if (!MouseBindings.TryResolveWheel(steps, ModifierState.Current(), CurrentWheelTarget, out Input.InputCommand action))
        {
            return;
        }

        // The wheel anchors at the pointer, and the amount is the number of notches without its
        // sign.
        InputContext context = new(
            _direction, (float)point.Position.X, (float)point.Position.Y, Math.Abs(steps));
        PostWheel(action, context);
    }

    /// <summary>
    /// The wheel target depends on whether the status is raster and on the displayed file path.
    /// </summary>
    private WheelTarget CurrentWheelTarget => WheelTargetRule.For(_lastStatus.IsRaster, _displayedFile.Path);

    private void PostWheel(Input.InputCommand action, in Input.InputContext context)
    {
        // Handled was already set in OnPointerWheel, so an open drop comparison simply swallows
        // the wheel.
        if (IsDropComparisonOpen)
        {
            return;
        }

        if (UpscaleNavigationIntent.TryResolve(action, out bool forward) &&
            TryMoveUpscaleComparison(forward, $"wheel:{action}"))
        {
            return;
        }

        switch (action)
        {
            // Wheel zoom builds its own ZoomBy around the pointer instead of using PostMapped, so
            // the zoom factor grows with the notch count.
            case Input.InputCommand.ZoomIn:
                RequestZoomNotice();
                Post(WheelZoom((float)_zoomStep, context));
                break;
            case Input.InputCommand.ZoomOut:
                RequestZoomNotice();
                Post(WheelZoom(1f / (float)_zoomStep, context));
                break;
            default:
                PostMapped(action, context);
                break;
        }
    }

    /// <summary>
    /// The factor is step raised to the notch count. For example, a step of 1.25 over 2 notches
    /// gives 1.5625, and zooming out with 1/1.25 over 2 notches gives 0.64.
    /// </summary>
    private static Rendering.RenderCommand WheelZoom(float step, in Input.InputContext context)
    {
        return new Rendering.RenderCommand(
            Rendering.RenderCommandKind.ZoomBy,
            MathF.Pow(step, context.Amount),
            context.AnchorX,
            context.AnchorY);
    }

    private void OnPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        PointerPoint point = e.GetCurrentPoint(SwapPanel);
        // A press whose button kind has a binding runs its command wherever it lands on Root,
        // before the viewport test.
        if (!ModalGate.IsOpen && MouseBindings.TryResolvePressedButton(point.Properties.PointerUpdateKind, ModifierState.Current(), out Input.InputCommand pressedAction))
        {
            e.Handled = true;
            Execute(pressedAction);
            return;
        }

        if (!IsViewportPress(e.OriginalSource as DependencyObject))
        {
            return;
        }

        // 뷰포트를 누르면 키 입력을 뷰어로 돌려놓는다.
        Root.Focus(FocusState.Programmatic);
        if (!point.Properties.IsLeftButtonPressed)
        {
            return;
        }

        // The press records the anchor and captures the pointer, so moves and the release still
        // reach Root when the pointer leaves the view.
        _pointerAnchor = point.Position;
        _panning = true;
        Root.CapturePointer(e.Pointer);
    }

    private void OnPointerCaptureLost(object sender, PointerRoutedEventArgs e)
    {
        // Also wired to PointerCanceled, so a lost capture or a cancelled pointer both end the
        // pan.
        _panning = false;
    }

    private void OnPointerMoved(object sender, PointerRoutedEventArgs e)
    {
        // Cursor, title bar, viewer host and launcher hear every move, even over an overlay and
        // even when no pan follows.
        _cursorAutoHide.Move();
        TitleBar.NotifyPointerMoved();
        ViewerHost.NotifyPointerMoved();
        ObserveImageQualityLauncher(e.GetCurrentPoint(Viewport).Position);

        if (IsInsideShellInteractiveOverlay(e.OriginalSource as DependencyObject))
        {
            // 오버레이 위의 끌기를 뷰어 팬이 훔치지 않게 한다.
            _panning = false;
            return;
        }

        // Checks the physical button state, so a release that never arrived still ends the pan.
        if (!PhysicalMouseButtons.IsPrimaryDown)
        {
            _panning = false;
            return;
        }

        PointerPoint point = e.GetCurrentPoint(SwapPanel);
        if (!point.Properties.IsLeftButtonPressed || !e.Pointer.IsInContact)
        {
            _panning = false;
            return;
        }

        if (!_panning)
        {
            if (e.Handled)
            {
                // 하위 컨트롤이 처리한 히트는 팬 기준점으로 삼지 않는다.
                return;
            }

            // 누름을 놓친 채 왼쪽 버튼이 눌려 있으면 여기서 팬 기준점을 잡는다.
            _panning = true;
            _pointerAnchor = point.Position;
            return;
        }

        // Reads _loop once, so the null check and the post use the same instance.
        RenderLoop? loop = _loop;
        if (loop is null)
        {
            return;
        }

        Windows.Foundation.Point position = point.Position;
        // Posts the movement since the last anchor, then moves the anchor. For example, an anchor
        // at (100, 50) and a pointer at (112, 47) post PanBy(12, -3), and the next delta is
        // measured from (112, 47).
        loop.Post(new Rendering.RenderCommand(
            Rendering.RenderCommandKind.PanBy,
            (float)(position.X - _pointerAnchor.X),
            (float)(position.Y - _pointerAnchor.Y)));
        _pointerAnchor = position;
    }

    private void OnPointerEntered(object sender, PointerRoutedEventArgs e)
    {
        _cursorAutoHide.Enter();
    }

    private void OnPointerExited(object sender, PointerRoutedEventArgs e)
    {
        _cursorAutoHide.Exit();
    }

    private bool IsInsideQualityPanel(DependencyObject? source)
    {
        // While the filter drop-down is open, any source counts as inside the panel, so its list
        // is treated as part of the panel.
        if (QualityPanel.IsFilterDropDownOpen)
        {
            return true;
        }

        // Walks up the visual tree from the source to the root, looking for the panel itself.
        for (DependencyObject? node = source; node is not null; node = VisualTreeHelper.GetParent(node))
        {
            if (ReferenceEquals(node, QualityPanel))
            {
                return true;
            }
        }

        return false;
    }

    private bool IsInsideShellInteractiveOverlay(DependencyObject? source)
    {
        if (IsInsideQualityPanel(source) || UpscaleResultSelector.IsDropDownOpen)
        {
            return true;
        }

        for (DependencyObject? node = source; node is not null; node = VisualTreeHelper.GetParent(node))
        {
            // The folder overlay and the queue panel match by type; the two decision panels match
            // by reference.
            if (node is FolderPositionOverlay or UpscaleQueuePanel ||
                ReferenceEquals(node, UpscaleDecisionPanel) ||
                ReferenceEquals(node, DropCompareDecisionPanel))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// 누름이 셸 오버레이 밖의 이미지 뷰 안에서 일어났는지 가린다. 전체 창 <c>Root</c> 가 받으므로
    /// 오버레이 위의 누름까지 잡히면 해당 기능(끌기·클릭)이 조용히 죽는다.
    /// 캡처 뒤의 이동/놓기는 따로 <see cref="OnPointerMoved"/>/<see cref="OnPointerReleased"/> 가 받아 팬을 이어간다.
    /// </summary>
    private bool IsViewportPress(DependencyObject? source)
    {
        // Overlays win even when they sit inside Viewport, so pressing on them never starts a pan.
        if (IsInsideShellInteractiveOverlay(source))
        {
            return false;
        }

        for (DependencyObject? node = source; node is not null; node = VisualTreeHelper.GetParent(node))
        {
            if (ReferenceEquals(node, Viewport))
            {
                return true;
            }
        }

        return false;
    }

    private void WirePointerInput()
    {
        // Press, move, release, capture-lost and cancel are added with handledEventsToo, so Root
        // sees them even after a child control handles them. Enter, exit, wheel and double-tap use
        // plain subscriptions and miss events that were already handled.
        Root.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler(OnPointerPressed), true);
        Root.PointerEntered += OnPointerEntered;
        Root.PointerExited += OnPointerExited;
        Root.AddHandler(UIElement.PointerMovedEvent, new PointerEventHandler(OnPointerMoved), true);
        Root.PointerWheelChanged += OnPointerWheel;
        Root.DoubleTapped += OnViewportDoubleTapped;
        Root.AddHandler(UIElement.PointerReleasedEvent, new PointerEventHandler(OnPointerReleased), true);
        Root.AddHandler(UIElement.PointerCaptureLostEvent, new PointerEventHandler(OnPointerCaptureLost), true);
        Root.AddHandler(UIElement.PointerCanceledEvent, new PointerEventHandler(OnPointerCaptureLost), true);
    }

    private void OnPointerReleased(object sender, PointerRoutedEventArgs e)
    {
        _panning = false;
        Root.ReleasePointerCapture(e.Pointer);
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        // Every drag is offered as a copy. The caption shows what dropping at the current x
        // position would do.
        e.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy;

        // 놓을 자리의 권역에 따라 무엇을 할지 글자로 보여 준다.
        e.DragUIOverride.Caption = DropZone.Caption(ResolveDropAction(e));
        e.Handled = true;
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        // The deferral and the data view are passed to AcceptDropAsync. The action is resolved
        // now, while the event arguments are still valid.
        DragOperationDeferral deferral = e.GetDeferral();
        e.Handled = true;
        _ = AcceptDropAsync(e.DataView, ResolveDropAction(e), deferral);
    }

    /// <summary>
    /// 놓인 자리를 권역으로 풀어낸다. 가로 위치와 창 너비, 놓인 파일과 비교할 수 있는지를 함께 본다.
    /// </summary>
    private DropAction ResolveDropAction(DragEventArgs e)
    {
        // The zone depends on the drop's x position, Root's width and whether the dropped file can
        // be compared.
        return DropZone.Resolve(
            e.GetPosition(Root).X,
            Root.ActualWidth,
            CanCompareWithDropped);
    }

    void IShellCommands.ShowScreenMirroring() => BeginShowScreenMirroring();

    private void BeginShowScreenMirroring()
    {
        _ = ShowScreenMirroringAsync();
    }

    private async Task ShowScreenMirroringAsync()
    {
        // Tries each surface in route order and stops at the first one that opens. The trail
        // records every attempt's outcome, and opened stays None if all of them fail.
        WirelessDisplaySurface opened = WirelessDisplaySurface.None;
        List<string> trail = new(WirelessDisplayRoute.Attempts.Count);

        foreach (WirelessDisplaySurface surface in WirelessDisplayRoute.Attempts)
        {
            (bool ok, string outcome) = await TryOpenWirelessDisplaySurfaceAsync(surface).ConfigureAwait(true);
            trail.Add($"{surface}={outcome}");
            if (ok)
            {
                opened = surface;
                break;
            }
        }

        DiagnosticLog.Write("screen-mirroring", $"opened={opened} {string.Join(' ', trail)}");
        // The notice is given the current description of the full-screen key, so it matches the
        // key table.
        Notify(WirelessDisplayText.Describe(opened, KeyMap.Describe(InputCommand.ToggleFullscreen)));
    }

    private async Task<(bool Opened, string Detail)> TryOpenWirelessDisplaySurfaceAsync(WirelessDisplaySurface surface)
    {
        var uri = WirelessDisplayRoute.UriFor(surface);
        try
        {
            // Asks first whether the URI has a handler, so an unsupported surface is recorded as
            // unsupported instead of being launched.
            Windows.System.LaunchQuerySupportStatus support = await Windows.System.Launcher.QueryUriSupportAsync(
                uri,
                Windows.System.LaunchQuerySupportType.Uri);
            if (support != Windows.System.LaunchQuerySupportStatus.Available)
            {
                return (false, $"unsupported:{support}");
            }

            bool opened = await Windows.System.Launcher.LaunchUriAsync(uri);
            return (opened, opened ? "opened" : "launch-false");
        }
        catch (COMException exception)
        {
            // A COM error becomes a failed attempt with its HRESULT in hex, so the loop moves on
            // to the next surface.
            return (false, $"com-error:0x{exception.HResult:X8}");
        }
    }

    private void UpdateOpenProgress(bool hasNothingToShow)
    {
        // 보여 줄 그림이 생겼으면 진행 표시를 걷어 낸다.
        if (!hasNothingToShow)
        {
            HideOpenProgress();
            return;
        }

        // Repeated calls during one wait do not reset the start time or restart the timer.
        if (_openProgressWaiting)
        {
            return;
        }

        _openProgressWaiting = true;
        _openProgressStartedAt = Stopwatch.GetTimestamp();
        // -1 matches no whole second, so the first visible tick always writes the elapsed text.
        _openProgressSeconds = -1;
        OpenProgressTimer().Start();
    }

    private void HideOpenProgress()
    {
        _openProgressWaiting = false;
        _openProgressSeconds = -1;
        // The timer may never have been created, hence the null-conditional stop.
        _openProgressTimer?.Stop();
        if (OpenProgress.Visibility == Visibility.Collapsed)
        {
            return;
        }

        OpenProgress.Visibility = Visibility.Collapsed;
        OpenProgressBar.IsIndeterminate = false;
    }

    /// <summary>
    /// Creates the timer on first use and keeps it; the tick handler is attached only that once.
    /// </summary>
    private DispatcherTimer OpenProgressTimer()
    {
        if (_openProgressTimer is not null)
        {
            return _openProgressTimer;
        }

        DispatcherTimer timer = new()
        {
            Interval = OpenProgressTick
        };
        timer.Tick += OnOpenProgressTick;
        _openProgressTimer = timer;
        return timer;
    }

    private void OnOpenProgressTick(object? sender, object e)
    {
        TimeSpan waited = Stopwatch.GetElapsedTime(_openProgressStartedAt);
        // The gate decides from the waiting flag and the elapsed time whether the progress may
        // show yet.
        if (!OpenProgressGate.ShouldShow(_openProgressWaiting, waited))
        {
            return;
        }

        ShowOpenProgress(waited);
    }

    private void ShowOpenProgress(TimeSpan waited)
    {
        if (OpenProgress.Visibility != Visibility.Visible)
        {
            // 가장자리 알림이 중앙 진행 표시와 겹쳐 보이지 않게 걷는다.
            _edgeNotice?.Dismiss();

            // 끝날 시각을 알 수 없으니 정해지지 않은 막대를 쓴다.
            OpenProgressBar.IsIndeterminate = true;
            OpenProgress.Visibility = Visibility.Visible;
        }

        // The text is rewritten only when the whole second changes; 2.3 s and 2.9 s both show as
        // 2.
        int seconds = (int)waited.TotalSeconds;
        if (seconds == _openProgressSeconds)
        {
            return;
        }

        _openProgressSeconds = seconds;
        OpenProgressElapsed.Text = OpeningText.Waited(waited);
    }

    void IShellCommands.RecompressRaster() => _ = RecompressAsync();

    private async Task RecompressAsync()
    {
        string? path = DisplayedRecompressTarget;
        if (path is null)
        {
            Notify("먼저 파일을 하나 열어야 다시 압축할 수 있습니다.");
            return;
        }

        // A second request during a run offers to stop that run instead of starting another.
        if (_recompressing is not null)
        {
            await OfferToStopRecompressAsync().ConfigureAwait(true);
            return;
        }

        XamlRoot? root = Content?.XamlRoot;
        if (root is null)
        {
            return;
        }

        // Linked to the closing token, so closing the window cancels a running recompression as
        // well.
        CancellationTokenSource work = CancellationTokenSource.CreateLinkedTokenSource(_closing.Token);
        _recompressing = work;
        try
        {
            await MeasureAndWriteAsync(path, root, work.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            Notify("다시 압축을 멈췄습니다. 새 파일은 만들어지지 않았습니다.");
        }
        finally
        {
            // Cleared in finally, so a later request can start again whether the run succeeded,
            // failed or was cancelled.
            _recompressing = null;
            work.Dispose();
        }
    }

    /// <summary>
    /// The displayed file takes precedence over the open book's path.
    /// </summary>
    private string? DisplayedRecompressTarget => _displayedFile.Path ?? _currentBookPath;

    private async Task MeasureAndWriteAsync(string path, XamlRoot root, CancellationToken ct)
    {
        Notify("예상 크기를 재는 중…");
        RecompressJob job = await Task.Run(() => Survey(path, ct), ct).ConfigureAwait(true);
        if (!job.Preview.IsSuccess)
        {
            Notify(RecompressText.Describe(job.Preview.Refusal));
            return;
        }

        // No quality had a free result name, so the dialog would have nothing to offer.
        if (job.Destinations.Count == 0)
        {
            Notify("같은 폴더에 결과를 놓을 빈 이름이 없습니다. 이전 결과를 정리한 뒤 다시 시도하세요.");
            return;
        }

        RecompressDialog dialog = new(
            job.Preview, Path.GetFileName(path), job.Destinations, job.FreeBytes, _settings.Recompress.LastQuality)
        {
            XamlRoot = root
        };
        // Any result other than the primary button counts as a refusal.
        if (await ModalDialog.ShowModalAsync(dialog) != ContentDialogResult.Primary)
        {
            Notify("다시 압축하지 않았습니다. 파일은 그대로입니다.");
            return;
        }

        string? destination = dialog.SelectedDestination;
        if (destination is null)
        {
            Notify("결과를 놓을 자리를 정하지 못했습니다.");
            return;
        }

        // The quality is remembered before the write starts, so the queue shortcut uses it even if
        // the write then fails.
        RememberRecompressQuality(dialog.SelectedQuality);
        await WriteAsync(path, destination, dialog.SelectedQuality, job.Geo, ct).ConfigureAwait(true);
    }

    private void RememberRecompressQuality(int quality)
    {
        // Both records are replaced through with-expressions, and RequestSave persists the new
        // settings.
        _settings = _settings with { Recompress = _settings.Recompress with { LastQuality = quality } };
        RequestSave();
    }

    /// <summary>
    /// Writes the recompressed file off the UI thread, with the progress in whole percents. A
    /// cancel surfaces as <see cref="OperationCanceledException"/>, which the caller words.
    /// </summary>
    private async Task WriteAsync(string path, string destination, int quality, GeoReference geo, CancellationToken ct)
    {
        int lastPercent = -1;
        // Progress<T> created on the UI thread reports back on that thread, so lastPercent needs
        // no locking. Example: 37 of 120 tiles gives 3700 / 120 = 30 percent. The long multiply
        // keeps TilesDone * 100 from overflowing.
        var progress = new Progress<RecompressProgress>(step =>
        {
            if (step.TilesTotal <= 0) return;
            int percent = (int)(step.TilesDone * 100L / step.TilesTotal);
            if (percent == lastPercent) return;
            lastPercent = percent;
            Notify(RecompressProgressText(quality, percent));
        });
        DiagnosticLog.Write("recompress-start", $"file={Path.GetFileName(path)} quality={quality} to={Path.GetFileName(destination)}");
        BakeResult result = await Task.Run(
            () => RecompressWriter.Write(path, destination, quality, geo, progress, ct), ct).ConfigureAwait(true);
        // A cancelled write is turned into OperationCanceledException, so RecompressAsync's catch
        // reports it.
        if (result.Error == BakeError.Canceled)
        {
            throw new OperationCanceledException(ct);
        }

        if (!result.IsSuccess)
        {
            Notify($"다시 압축에 실패했습니다 ({result.Error}): {result.Detail}");
            DiagnosticLog.Write("recompress-failed", $"error={result.Error} detail={result.Detail}");
            return;
        }

        // The size is read with CancellationToken.None, so the completion notice is not cancelled
        // after the file has been written.
        long size = await Task.Run(() => new FileInfo(destination).Length, CancellationToken.None).ConfigureAwait(true);
        Notify(RecompressText.DescribeDone(destination, size));
        DiagnosticLog.Write("recompress-done", $"to={Path.GetFileName(destination)} bytes={size}");
    }

    private static string RecompressProgressText(int quality, int percent) =>
        $"다시 압축 중 · {RecompressQualityText(quality)} · {percent}%";

    /// <summary>What the survey found: the estimates, a free name per quality, the room on the volume, the georeference.</summary>
    private sealed record RecompressJob(
        RecompressPreview Preview,
        IReadOnlyDictionary<int, string> Destinations,
        long FreeBytes,
        GeoReference Geo);

    private static RecompressJob Survey(string path, CancellationToken ct)
    {
        RecompressPreview preview = RecompressEstimator.Estimate(path, Random.Shared.NextDouble(), ct);
        if (!preview.IsSuccess)
        {
            return new RecompressJob(preview, new Dictionary<int, string>(), -1L, GeoReference.None);
        }

        Dictionary<int, string> destinations = new();
        // Each estimate row gets a destination name the File.Exists check does not find taken. A
        // quality with no free name is left out of the dictionary.
        for (int i = 0; i < preview.Rows.Count; i++)
        {
            int quality = preview.Rows[i].Quality;
            string? destination = RecompressNaming.Choose(path, quality, File.Exists);
            if (destination is not null)
            {
                destinations[quality] = destination;
            }
        }

        // FreeBytes returns -1 when the volume cannot be measured.
        return new RecompressJob(preview, destinations, FreeBytes(path), GeoTiffFile.Read(path));
    }

    private static long FreeBytes(string path)
    {
        try
        {
            // The path is made absolute first, so a relative path resolves against the current
            // directory before its root is taken.
            string? root = Path.GetPathRoot(Path.GetFullPath(path));
            return string.IsNullOrEmpty(root) ? -1L : new DriveInfo(root).AvailableFreeSpace;
        }
        catch (ArgumentException)
        {
            return -1L;
        }
        catch (IOException)
        {
            return -1L;
        }
        catch (UnauthorizedAccessException)
        {
            return -1L;
        }
    }

    private async Task OfferToStopRecompressAsync()
    {
        XamlRoot? root = Content?.XamlRoot;
        if (root is null)
        {
            return;
        }

        ContentDialog dialog = new()
        {
            XamlRoot = root,
            Title = "다시 압축을 멈출까요?",
            Content = "지금 돌고 있는 다시 압축을 멈춥니다.\n\n새 파일은 만들어지지 않으며, 원본은 어느 쪽이든 그대로입니다.",
            PrimaryButtonText = "멈추기",
            CloseButtonText = "계속하기",
            DefaultButton = ContentDialogButton.Close
        };
        if (await ModalDialog.ShowModalAsync(dialog) != ContentDialogResult.Primary)
        {
            return;
        }

        // _recompressing is read again after the dialog, because the run may have finished while
        // the dialog was open.
        CancellationTokenSource? work = _recompressing;
        if (work is not null)
        {
            await work.CancelAsync().ConfigureAwait(true);
        }
    }

    void IShellCommands.QueueRecompress() => BeginQueueRecompress();

    private BatchLane CurrentBatchLane
    {
        // Priority order: upscale, then recompress, then translate. The first lane with queued
        // entries is the current one.
        get
        {
            if (_backgroundUpscaleByPath.Count > 0)
            {
                return BatchLane.Upscale;
            }

            if (_recompressByPath.Count > 0)
            {
                return BatchLane.Recompress;
            }

            return _translateByPath.Count > 0 ? BatchLane.Translate : BatchLane.None;
        }
    }

    /// <summary>
    /// 표시 중인 파일을 마지막으로 고른 품질로 다시 압축 대기열에 넣는다.
    /// </summary>
    private void BeginQueueRecompress()
    {
        string? path = DisplayedRecompressTarget;
        if (path is null)
        {
            Notify("먼저 파일을 하나 열어야 다시 압축할 수 있습니다.");
            return;
        }

        string? why = _viewerState.RecompressBlockedReason;
        if (why is not null)
        {
            Notify(why);
            return;
        }

        string? laneWhy = BatchLaneGate.BlockedReason(CurrentBatchLane, BatchLane.Recompress);
        if (laneWhy is not null)
        {
            Notify(laneWhy);
            return;
        }

        // LastQuality stays null until a quality has been picked in the recompress dialog.
        if (_settings.Recompress.LastQuality is not int quality)
        {
            // 이 단축키가 넣을 품질을 정하는 곳이 다시 압축 도구뿐이므로,
            // 한 번도 고른 적 없으면 도구로 가라고 적는다.
            Notify("다시 압축 품질을 아직 고른 적이 없습니다. 먼저 ‘다시 압축…’ 을 한 번 실행해 품질을 고르면, 그다음부터 F11 이 그 품질로 대기열에 넣습니다.");
            return;
        }

        // Keyed on the full path, so different spellings of the same file count as one entry.
        string fullPath = Path.GetFullPath(path);
        if (_recompressByPath.ContainsKey(fullPath))
        {
            Toast.PostBriefFade("이미 대기 중입니다.");
            return;
        }

        // The counter is shared across batch lanes, so each job id is unique in the shared queue
        // panel.
        long jobId = Interlocked.Increment(ref _nextBatchJobId);
        BackgroundRecompressJob job = new(jobId, path, quality);
        _recompressJobs.Enqueue(job);
        _recompressByPath.Add(fullPath, job);
        // Recompress jobs are listed in the UpscaleQueue panel, labelled with their quality.
        UpscaleQueue.Add(jobId, path, RecompressQualityText(quality));
        Notify("다시 압축 대기열에 추가했습니다: " + Path.GetFileName(path) + " · " + RecompressQualityText(quality));
        DiagnosticLog.Write("recompress-queued", $"file={Path.GetFileName(path)} quality={quality}");

        // Only one drain loop runs at a time; a new job joins the loop that is already running.
        if (!_recompressQueueRunning)
        {
            _ = ObserveRecompressQueueAsync();
        }
    }

    private static string RecompressQualityText(int quality) => quality == 0 ? "무손실" : $"품질 {quality}";

    /// <summary>
    /// <see cref="BeginQueueRecompress"/> 가 넣은 일감을 하나씩 돌린다.
    /// 끝날 때 창이 열려 있고 일감이 남았으면 다시 돈다.
    /// </summary>
    private async Task ObserveRecompressQueueAsync()
    {
        // While this flag is set, BeginQueueRecompress adds jobs without starting a second loop.
        _recompressQueueRunning = true;
        try
        {
            while (_recompressJobs.TryDequeue(out BackgroundRecompressJob? job))
            {
                using (job)
                {
                    try
                    {
                        using CancellationTokenSource linked = job.CreateLinkedCancellation(_closing.Token);
                        await RunQueuedRecompressAsync(job, linked.Token).ConfigureAwait(true);
                    }
                    catch (OperationCanceledException) when (
                        job.IsCancellationRequested && !_closing.IsCancellationRequested)
                    {
                        // 대기열 행 취소: 실패로 끝내지 않고 묻지도 않는다.
                        UpscaleQueue.Update(job.Id, "취소됨 · 새 파일은 만들어지지 않았습니다", 0, true);
                        DiagnosticLog.Write("recompress-canceled", $"file={Path.GetFileName(job.Path)}");
                    }
                    finally
                    {
                        // The path entry is released even when the job fails, so the same file can
                        // be queued again.
                        RemoveRecompressIdentity(job);
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            // 창을 닫으면 대기열이 멈춘다.
        }
        catch (COMException) when (_closing.IsCancellationRequested)
        {
            // 창을 닫는 동안 이미 해제된 자원에서 난 오류는 무시한다.
        }
        catch (Exception error)
        {
            // Any other failure ends this loop, but the finally below starts a new one for jobs
            // still queued.
            DiagnosticLog.Write("recompress-queue-loop-failed", $"type={error.GetType().Name} message={error.Message}");
            Notify($"다시 압축 대기열을 계속하지 못했습니다: {error.Message}");
        }
        finally
        {
            _recompressQueueRunning = false;

            // When the window is closing, pending jobs are disposed and their path entries
            // released instead of being run.
            if (_closing.IsCancellationRequested)
            {
                while (_recompressJobs.TryDequeue(out BackgroundRecompressJob? pending))
                {
                    using BackgroundRecompressJob discarded = pending;
                    RemoveRecompressIdentity(discarded);
                }
            }

            // Restarts draining for jobs left behind after an exception ended the loop.
            if (_recompressJobs.Count > 0 && !_closing.IsCancellationRequested)
            {
                _ = ObserveRecompressQueueAsync();
            }
        }
    }

    private bool TryCancelQueuedRecompress(long jobId)
    {
        // The job running now is still in the path index, so it can be cancelled; a job already
        // finished or removed returns false.
        BackgroundRecompressJob? job = _recompressByPath.Values.FirstOrDefault(candidate => candidate.Id == jobId);
        if (job is null)
        {
            // 대기열에 없는 일감은 취소하지 않는다.
            return false;
        }

        UpscaleQueue.Update(job.Id, "취소 중…", 0, false);
        job.Cancel();
        // The path entry is removed at once, so the file can be queued again before the cancelled
        // job leaves the queue.
        RemoveRecompressIdentity(job);
        return true;
    }

    private void RemoveRecompressIdentity(BackgroundRecompressJob job)
    {
        string fullPath = Path.GetFullPath(job.Path);
        // The entry is removed only if it belongs to this job. For example, after job 5 for a file
        // is cancelled and job 6 is queued for the same file, job 5 finishing does not remove job
        // 6's entry.
        if (_recompressByPath.TryGetValue(fullPath, out BackgroundRecompressJob? current) &&
            current.Id == job.Id)
        {
            _recompressByPath.Remove(fullPath);
        }
    }
}
