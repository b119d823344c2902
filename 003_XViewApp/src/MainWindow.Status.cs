using Microsoft.UI.Xaml;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Windowing;
using System.ComponentModel;
using System.Net.Http;
using WinRT.Interop;
using XView.Abstractions;
using XView.App.Chrome;
using XView.App.Controls;
using XView.App.Overlays;
using XView.App.Rendering;
using IO = System.IO;
using Path = System.IO.Path;
using Windows.Foundation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage.Streams;

namespace XView.App;

// The top-level window: renderer + menu + chrome + overlays, all on one page.
public sealed partial class MainWindow
{
    // Measure the panel, convert to device pixels, post a Resize command.
    private void PostResize()
    {
        RenderLoop? loop = _loop;
        if (loop is null) return;
        float width = (float)SwapPanel.ActualWidth, height = (float)SwapPanel.ActualHeight,
            scale = ScaleFactor;
        // Drag-resize delivers sizes continuously; skip reallocating the
        // swap-chain buffers for changes the gate deems immaterial.
        if (!_resizeGate.ShouldPost(width, height, scale)) return;
        loop.Post(new RenderCommand(RenderCommandKind.Resize, width, height, scale));
    }

    // The render thread's status callback. Refresh the view model, the title
    // and the chrome from it.
    private void OnStatus(FrameStatus status)
    {
        _displayedFile.Observe(_currentBookPath, _folderPagePaths?.AtOrNull(status.CurrentIndex),
            status.IsSwapPending,
            status.HasPaintedContent || status.IsUnreadable);
        // Only a change seen while content is shown is announced; the first status of a book sets
        // the direction silently.
        if (_direction != status.Direction && _lastStatus.HasContent)
            Toast.Post(status.Direction == ReadingDirection.RightToLeft
                ? "읽기 방향: 우철(오른쪽에서 왼쪽). 펼침 보기의 쪽 순서가 바뀝니다."
                : "읽기 방향: 좌철(왼쪽에서 오른쪽). 펼침 보기의 쪽 순서가 바뀝니다.");
        _direction = status.Direction;
        bool displayedContent = status.HasPaintedContent || status.IsUnreadable;
        bool previousDisplayedContent = _lastStatus.HasPaintedContent || _lastStatus.IsUnreadable;
        // Rendering counts once per new page or when content first appears, not on every repainted
        // frame of the same page.
        if (displayedContent &&
            (status.CurrentIndex != _lastStatus.CurrentIndex || !previousDisplayedContent))
            _repeat.NotifyRendered();
        // A page change follows the folder page in the file list.
        if (status.CurrentIndex != _lastStatus.CurrentIndex)
            FollowFolderPageInFileList(in status);
        // The title override is applied before the view model and _lastStatus take the status, so
        // both see the folder-page title.
        status = FolderPageTitle.Apply(in status, _folderPageTitle, _folderPagePaths?.AtOrNull(status.CurrentIndex));
        ViewModel.Apply(in status);
        Title = ViewModel.Title;
        // An unreadable page is reported once, not once per frame painted
        // while holding it.
        bool unreadable = UnreadableNotice.ShouldAnnounce(in _lastStatus, in status);
        // _lastStatus is updated before the notice so PublishViewerStatus and any handler of the
        // message read the current status.
        _lastStatus = status;
        PublishViewerStatus();
        if (unreadable)
            Notify(UnreadablePageMessage(status.CurrentIndex + 1));
    }

    private static string UnreadablePageMessage(int pageNumber)
        => string.Create(System.Globalization.CultureInfo.CurrentCulture,
            $"{pageNumber}쪽을 읽을 수 없습니다. 나머지 페이지는 정상입니다.");

    // Push the frame status into the viewer state and the overlays.
    private void PublishViewerStatus()
    {
        FrameStatus status = _lastStatus;
        // The open-progress suppression lasts until the first status with content, after which
        // busy states show progress again.
        if (status.HasContent)
            _suppressOpenProgressUntilContent = false;
        var sample = new ViewerStatus
        {
            ArchiveName = status.HasContent ? status.Title : null,
            IsTiffFile = TiffPath.Is(_displayedFile.Path),
            CurrentPage = status.HasBook ? status.CurrentIndex + 1 : 0, PageCount = status.PageCount,
            PageWidth = status.PageWidth, PageHeight = status.PageHeight,
            ZoomPercent = status.ZoomPercent, Mode = status.Mode,
            Direction = status.Direction, Fit = status.Fit, Orientation = status.Orientation,
            CanGoPreviousPage = status.HasBook && status.CurrentIndex > 0,
            CanGoNextPage = status.HasBook && status.CurrentIndex + 1 < status.PageCount,
            HasPreviousFile = _hasPreviousFile, HasNextFile = _hasNextFile,
            IsFullScreen = Chrome.IsFullScreen,
            IsAlwaysOnTop = Chrome.IsAlwaysOnTop,
            IsBusy = status.IsSwapPending || _openInFlight > 0,
            IsPageUnreadable = status.IsUnreadable,
            IsRaster = status.IsRaster,
            IsReading = status.IsReading,
            PreviewStep = status.PreviewStep,
            PreviewTotal = status.PreviewTotal,
        };
        _viewerState.Apply(in sample);
        FullScreenPageProgress.Apply(in sample);
        // Progress stays hidden while suppressed even if the loop reports a pending swap.
        UpdateOpenProgress(sample.IsBusy && !_suppressOpenProgressUntilContent);
        NoticeZoomChange(status.ZoomPercent);
        ApplyChromeVisibility();
    }

    private void OnChromePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        ApplyTitleBarPlacement();
        // The cursor auto-hides only in full screen or maximized.
        _cursorAutoHide.SetEnabled(Chrome.IsFullScreen || Chrome.IsMaximized);
        PublishViewerStatus();
        RequestViewPreferenceSave();
    }

    private void OnShellStateChanged(object? sender, PropertyChangedEventArgs e)
        => ApplyChromeVisibility();

    // The render thread hit a fatal state; report it.
    private void OnRenderFailure(Exception error)
        => Notify("렌더 스레드가 멈췄습니다: " + error.Message);

    // Surface a message two ways: the status line and the toast.
    private void Notify(string message)
    {
        ViewModel.Report(message);
        Toast.Post(message);
    }

    // The first close is cancelled while the shutdown runs; the shutdown then
    // calls Close() again, which the gate lets through.
    private void OnAppWindowClosing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        if (_closeGate.CanCloseNow)
            return; // the re-entrant Close() from ShutdownThenCloseAsync
        // Upscale handling may claim this close; if it does, no shutdown starts here.
        if (InterceptCloseForUpscale(args))
            return;
        // A shutdown is already running; this close goes through unchallenged, and later ones are
        // let through as well.
        if (!_closeGate.TryStartShutdown())
        {
            _closeGate.AllowRepeatedClose();
            return;
        }
        // Cancel the first close so the asynchronous save can finish before the window disappears.
        args.Cancel = true;
        _shuttingDown = true;
        // Stopped here rather than in ShutdownAsync because the window closes before that runs.
        _cursorAutoHide.Stop(); // no hide tick fires into the disposed host during shutdown
        ShutdownThenCloseAsync();
    }

    // Save first, close the window, then stop the workers and dispose the
    // render loop and services.
    private async System.Threading.Tasks.Task ShutdownThenCloseAsync()
    {
        try
        {
            await SaveOnShutdownAsync().ConfigureAwait(true);
        }
        finally
        {
            // CompleteShutdown must run before Close() so the re-entrant closing event sees
            // CanCloseNow and lets the window go; the finally keeps a failed save from leaving the
            // window open.
            _closeGate.CompleteShutdown();
            Close();
        }
        // Worker teardown runs only after the window has closed, so a slow dispose never holds a
        // visible window.
        await ShutdownAsync().ConfigureAwait(true);
    }

    private async System.Threading.Tasks.Task ShutdownAsync()
    {
        HideOpenProgress();

        _escapeHold?.Cancel();
        CancelBatch();
        CancelBake();
        _bakery.Dispose();
        // Cancelled only after batch and bake work has stopped, and disposed last, since the
        // disposals above may still observe the token.
        await _closing.CancelAsync().ConfigureAwait(true);
        await DisposeReportingAsync().ConfigureAwait(true);
        await ReclaimUnadoptedStartupBookAsync().ConfigureAwait(true);
        // Clear the field before disposing so PostResize, which reads _loop, sees null and posts
        // nothing to a disposed loop.
        RenderLoop? loop = _loop;
        _loop = null;
        if (loop is not null) await loop.DisposeAsync().ConfigureAwait(true);
        _services.Dispose();
        _closing.Dispose();
    }

    // Reports bake progress to the status line in whole percents.
    private sealed class BakeNotice : XView.Core.Raster.IBakeProgress
    {
        private readonly MainWindow _owner;
        private int _lastPercent;

        public BakeNotice(MainWindow owner)
        {
            _owner = owner;
            // -1 never matches a real percent, so the first report, even at 0%, is shown.
            _lastPercent = -1;
        }

        public bool Started { get; private set; }

        public void Report(int rowsDone, int rowsTotal)
        {
            Started = true;
            // A zero or negative total reports nothing, avoiding a division by zero; Started is
            // still set.
            if (rowsTotal <= 0) return;
            // The 64-bit multiply keeps rowsDone * 100 from overflowing; 3 of 7 rows gives 300 / 7
            // = 42 percent.
            int percent = (int)(rowsDone * 100L / rowsTotal);
            if (percent == _lastPercent) return; // throttle to whole percents
            _lastPercent = percent;
            string message = string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"고화질 준비 중 {percent}%  ({rowsDone:N0} / {rowsTotal:N0} 줄)");
            // Report may arrive off the UI thread, so the message is posted to the dispatcher.
            _owner.DispatcherQueue.TryEnqueue(() => _owner.Notify(message));
        }
    }

    private readonly record struct ComparisonBitmap(SoftwareBitmapSource Source, uint PixelWidth, uint PixelHeight);

    private readonly partial record struct ComparisonSurface(uint LeftWidth, uint LeftHeight, uint RightWidth, uint RightHeight);
}
