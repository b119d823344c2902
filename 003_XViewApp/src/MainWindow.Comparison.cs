/*
 * Runs the main window's image comparison overlay, its dropped-file and batch opening, book
 * deletion, monitor rotation and folder duplicate handling. Skia decodes each comparison file on a
 * worker thread into straight BGRA bytes, which are copied into a SoftwareBitmap, premultiplied
 * and shown in two stacked images clipped at a split ratio that the pointer moves. A load counter
 * shared by loads and hides makes any load that finishes late discard its bitmaps. One zoom value
 * holds scale and pan; size, wheel and drag events clamp it and apply it to the image plane.
 * Duplicate scans and sweeps share one cancellation field, one progress bar and a result cached
 * per directory, and batch opening queues the remaining paths after checking each one on a worker
 * thread.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Windows.AppNotifications;
using System.Runtime.CompilerServices;
using System.IO.Compression;
using System.Buffers;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.UI;
using SkiaSharp;
using WinRT.Interop;
using XView.App.Compare;
using XView.App.Composition;
using XView.App.Controls;
using XView.App.Diagnostics;
using XView.App.Dialogs;
using XView.App.Display;
using XView.App.Input;
using XView.App.Menu;
using XView.App.Overlays;
using XView.Core.Library;
using XView.App.Settings;
using XView.App.Upscale;
using XView.App.Update;
using XView.Core.Duplicates;
using XView.Core.Filing;
using XView.Core.Sources;
using XView.Native;
using Clipboard = Windows.ApplicationModel.DataTransfer.Clipboard;
using IOPath = System.IO.Path;
namespace XView.App
{
    public sealed partial class MainWindow
    {
        private void OnOpenDroppedComparisonClick(object sender, RoutedEventArgs e)
        {
            var dropped = _dropComparison;
            if (dropped is null) return;
            // The path is copied before HideUpscaleComparisonOverlay runs, because that method
            // calls ClearDropComparison, and the open must not depend on what the clearing leaves
            // in _dropComparison.
            var path = dropped.DroppedPath;
            HideUpscaleComparisonOverlay();
            InvalidateNeighbors();
            BeginOpen(path, OpenOrigin.Internal);
        }
        private int ComparisonLoadVersion => _upscaleComparisonLoadVersion;
        /// <summary>
        /// Pre-increments the shared counter and returns the new value, which the caller passes to
        /// LoadComparisonSurfaceAsync; if load A gets 1 and load B then gets 2, A sees 1 != 2 when
        /// it finishes and discards its result.
        /// </summary>
        private int BeginComparisonLoad()
            => ++_upscaleComparisonLoadVersion;
        /// <summary>
        /// Decodes both files one after the other and only then checks whether this load is still
        /// current. On a match it replaces the shown pair, takes the fitting basis from the left
        /// image, shows the overlay and lays it out. It returns both images' sizes, or null when
        /// the load was superseded.
        /// </summary>
        private async Task<ComparisonSurface?> LoadComparisonSurfaceAsync(
            string leftPath,
            string rightPath,
            int loadVersion)
        {
            var left = await LoadComparisonBitmapAsync(leftPath)
                .ConfigureAwait(true);
            var right = await LoadComparisonBitmapAsync(rightPath)
                .ConfigureAwait(true);
            // The check comes after both awaits, since a newer load or a hide can bump the counter
            // during either one. The stale bitmaps are disposed here because no Image holds them
            // yet.
            if (loadVersion != _upscaleComparisonLoadVersion)
            {
                left.Source.Dispose();
                right.Source.Dispose();
                return null;
            }
            // The previous sources are released only once the new pair is known to be current, so
            // a stale load never blanks what is on screen.
            DisposeComparisonSources();
            // Only the left image's size drives the plane's aspect ratio; both images are laid
            // into a plane of that shape.
            _upscaleOriginalPixelWidth = left.PixelWidth;
            _upscaleOriginalPixelHeight = left.PixelHeight;
            UpscaleOriginalImage.Source = left.Source;
            UpscaleResultImage.Source = right.Source;
            UpscaleCompareOverlay.Visibility = Visibility.Visible;
            // Plane before clip, because the clip is measured in the plane's size. ActualWidth
            // catches up only after layout, so OnUpscaleCompareImagePlaneSizeChanged recomputes
            // the clip once the new size lands.
            UpdateUpscaleComparisonPlane();
            UpdateUpscaleComparisonClip();
            return new ComparisonSurface(
                left.PixelWidth,
                left.PixelHeight,
                right.PixelWidth,
                right.PixelHeight);
        }
        /// <summary>
        /// Exactly one of the two decision panels is visible: the upscale panel when upscale is
        /// true, the drop-compare panel otherwise.
        /// </summary>
        private void ShowComparisonDecisionPanel(bool upscale)
        {
            UpscaleDecisionPanel.Visibility = upscale
                ? Visibility.Visible
                : Visibility.Collapsed;
            DropCompareDecisionPanel.Visibility = upscale
                ? Visibility.Collapsed
                : Visibility.Visible;
        }
        /// <summary>
        /// Awaits the decode and resumes on the UI thread (ConfigureAwait(true)), then copies the
        /// BGRA bytes straight into a locked SoftwareBitmap buffer.
        /// </summary>
        private static async Task<ComparisonBitmap> LoadComparisonBitmapAsync(
            string path)
        {
            var pixels = await DecodeCanvasPixelsAsync(path)
                .ConfigureAwait(true);
            var bitmapSize = pixels.SizeInPixels;
            // Created on the thread the decode await resumed on, which is the UI thread because of
            // ConfigureAwait(true).
            SoftwareBitmapSource memorySource = new();
            SoftwareBitmap bitmap;
            unsafe
            {
                // The checked casts throw OverflowException for a dimension above int.MaxValue
                // instead of wrapping to a negative size.
                bitmap = new SoftwareBitmap(
                    BitmapPixelFormat.Bgra8,
                    checked((int)bitmapSize.Width),
                    checked((int)bitmapSize.Height),
                    BitmapAlphaMode.Straight);
                // The buffer lock and its reference are both disposed at the end of this unsafe
                // block, which releases the write lock before Convert reads the bitmap below.
                using var target = bitmap.LockBuffer(
                    BitmapBufferAccessMode.Write);
                using var reference = target.CreateReference();
                var access = (IMemoryBufferByteAccess)reference;
                access.GetBuffer(out var data, out var capacity);
                var length = checked((int)capacity);
                // Copies the decoded bytes in one block into a span whose length is the buffer's
                // capacity; CopyTo throws ArgumentException if the decoded bytes are longer than
                // that.
                pixels.Bytes.Span.CopyTo(new Span<byte>(data, length));
            }
            // SoftwareBitmapSource.SetBitmapAsync takes only Bgra8 bitmaps with premultiplied or
            // no alpha, so the straight-alpha bitmap is converted into a new premultiplied copy.
            var premultiplied = SoftwareBitmap.Convert(
                bitmap,
                BitmapPixelFormat.Bgra8,
                BitmapAlphaMode.Premultiplied);
            // The straight bitmap is not needed after conversion; the premultiplied copy is the
            // one handed to the source.
            bitmap.Dispose();
            await memorySource.SetBitmapAsync(premultiplied);
            return new ComparisonBitmap(
                memorySource,
                checked((uint)bitmapSize.Width),
                checked((uint)bitmapSize.Height));
        }
        /// <summary>
        /// The file's pixels at their own size as straight BGRA8, the layout the comparison's
        /// SoftwareBitmap takes; Skia decodes them on a worker thread.
        /// </summary>
        private static Task<CanvasPixels> DecodeCanvasPixelsAsync(string path) => Task.Run(() =>
        {
            using SKCodec codec = SKCodec.Create(path)
                ?? throw new IOException($"그림으로 읽지 못했습니다: {IOPath.GetFileName(path)}");
            // Unpremul asks Skia for straight alpha, matching the Straight SoftwareBitmap it is
            // copied into, and this GetPixels overload allocates a byte array sized for info.
            var info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Bgra8888, SKAlphaType.Unpremul);
            // Any result other than Success, including a partly decoded file, is treated as
            // unreadable and raised as IOException, which reaches the caller through the returned
            // task.
            if (codec.GetPixels(info, out byte[] bytes) != SKCodecResult.Success)
                throw new IOException($"그림으로 읽지 못했습니다: {IOPath.GetFileName(path)}");
            return new CanvasPixels(new BitmapSize { Width = (uint)info.Width, Height = (uint)info.Height }, bytes);
        });
        private readonly record struct CanvasPixels(BitmapSize SizeInPixels, ReadOnlyMemory<byte> Bytes);
        /// <summary>
        /// A container resize can change the fitted size, so the plane is refitted first and then
        /// the clip.
        /// </summary>
        private void OnUpscaleCompareSizeChanged(
            object sender,
            SizeChangedEventArgs e)
        {
            UpdateUpscaleComparisonPlane();
            UpdateUpscaleComparisonClip();
        }
        /// <summary>
        /// The plane's own size change only moves the split's pixel position, so only the clip is
        /// recomputed.
        /// </summary>
        private void OnUpscaleCompareImagePlaneSizeChanged(
            object sender,
            SizeChangedEventArgs e)
            => UpdateUpscaleComparisonClip();
        /// <summary>
        /// A left press either starts a pan (Ctrl held and zoomed in) or grabs the divider and
        /// jumps it to the press point. Presses of other buttons are left unhandled.
        /// </summary>
        private void OnUpscaleComparePointerPressed(
            object sender,
            PointerRoutedEventArgs e)
        {
            var point = e.GetCurrentPoint(UpscaleCompareImagePlane);
            if (point.Properties.PointerUpdateKind
                != PointerUpdateKind.LeftButtonPressed)
            {
                return;
            }
            // Panning is offered only away from the fitted scale, where there is nothing to move.
            if (PhysicalKeys.IsControlDown && !_upscaleZoom.IsFitted)
            {
                // The flag comes from CapturePointer's result, so a failed capture starts no pan.
                _panningUpscaleZoom =
                    ((UIElement)sender).CapturePointer(e.Pointer);
                // Pan positions are taken in overlay coordinates because the plane itself moves
                // while panning; deltas measured against the plane would follow its own motion.
                _upscalePanOrigin = e.GetCurrentPoint(UpscaleCompareOverlay)
                    .Position;
                e.Handled = true;
                return;
            }
            // The divider position is in plane coordinates, the same space the clip rectangles
            // use.
            _movingUpscaleDivider = ((UIElement)sender).CapturePointer(e.Pointer);
            MoveUpscaleDivider(point.Position.X);
            e.Handled = true;
        }
        private void OnUpscaleComparePointerMoved(
            object sender,
            PointerRoutedEventArgs e)
        {
            if (_panningUpscaleZoom)
            {
                // Ends the pan when the button is no longer physically down or the pointer lost
                // contact, covering a release that never reached this element.
                if (!PhysicalMouseButtons.IsPrimaryDown
                    || !e.Pointer.IsInContact)
                {
                    ((UIElement)sender).ReleasePointerCapture(e.Pointer);
                    _panningUpscaleZoom = false;
                    return;
                }
                var currentPoint = e.GetCurrentPoint(UpscaleCompareOverlay)
                    .Position;
                // Each move applies only the step since the previous event, then resets the
                // origin. With origin (100,50) and the pointer at (110,45), the pan moves by
                // (10,-5) and the origin becomes (110,45).
                _upscaleZoom = _upscaleZoom.Panned(
                    currentPoint.X - _upscalePanOrigin.X,
                    currentPoint.Y - _upscalePanOrigin.Y,
                    _upscaleFittedWidth,
                    _upscaleFittedHeight,
                    UpscaleCompareOverlay.ActualWidth,
                    UpscaleCompareOverlay.ActualHeight);
                _upscalePanOrigin = currentPoint;
                // Panning changes only the plane's translation, not its size, so the clip, which
                // lives in plane coordinates, needs no update.
                UpdateUpscaleComparisonPlane();
                e.Handled = true;
                return;
            }
            if (!_movingUpscaleDivider)
            {
                return;
            }
            var point = e.GetCurrentPoint(UpscaleCompareImagePlane);
            // The drag stops if any of three signals says the button is up, which also recovers
            // from a release that was missed.
            if (!PhysicalMouseButtons.IsPrimaryDown
                || !point.Properties.IsLeftButtonPressed
                || !e.Pointer.IsInContact)
            {
                ((UIElement)sender).ReleasePointerCapture(e.Pointer);
                _movingUpscaleDivider = false;
                return;
            }
            MoveUpscaleDivider(point.Position.X);
            e.Handled = true;
        }
        /// <summary>
        /// A pan ends where it is. A divider drag takes the release point as its final position
        /// before the capture is let go.
        /// </summary>
        private void OnUpscaleComparePointerReleased(
            object sender,
            PointerRoutedEventArgs e)
        {
            if (_panningUpscaleZoom)
            {
                ((UIElement)sender).ReleasePointerCapture(e.Pointer);
                _panningUpscaleZoom = false;
                e.Handled = true;
                return;
            }
            if (!_movingUpscaleDivider)
            {
                return;
            }
            MoveUpscaleDivider(
                e.GetCurrentPoint(UpscaleCompareImagePlane).Position.X);
            ((UIElement)sender).ReleasePointerCapture(e.Pointer);
            _movingUpscaleDivider = false;
            e.Handled = true;
        }
        /// <summary>
        /// Clears both drag states, whichever was active.
        /// </summary>
        private void OnUpscaleComparePointerCanceled(
            object sender,
            PointerRoutedEventArgs e)
        {
            ((UIElement)sender).ReleasePointerCapture(e.Pointer);
            _movingUpscaleDivider = false;
            _panningUpscaleZoom = false;
        }
        /// <summary>
        /// Capture is already gone here, so only the flags are reset.
        /// </summary>
        private void OnUpscaleComparePointerCaptureLost(
            object sender,
            PointerRoutedEventArgs e)
        {
            _movingUpscaleDivider = false;
            _panningUpscaleZoom = false;
        }
        /// <summary>
        /// Turns an x in plane coordinates into a ratio of the plane width: width 400 and x 100
        /// give 0.25; x -30 gives 0 and x 500 gives 1. Before the first layout the width is 0 and
        /// the ratio is left unchanged.
        /// </summary>
        private void MoveUpscaleDivider(double x)
        {
            var width = UpscaleCompareImagePlane.ActualWidth;
            if (width <= 0)
            {
                return;
            }
            _upscaleSplitRatio = Math.Clamp(x / width, 0, 1);
            UpdateUpscaleComparisonClip();
        }
        /// <summary>
        /// The left image shows the span from 0 to splitX and the right image the rest. Width 400
        /// at ratio 0.25 gives a left clip 100 wide, a right clip starting at 100 and 300 wide, and
        /// a divider margin of 100. Because a ratio is stored, the split keeps its relative place
        /// when the plane resizes.
        /// </summary>
        private void UpdateUpscaleComparisonClip()
        {
            var width = UpscaleCompareImagePlane.ActualWidth;
            var height = UpscaleCompareImagePlane.ActualHeight;
            var splitX = width * _upscaleSplitRatio;
            UpscaleOriginalClip.Rect = new Rect(0, 0, Math.Max(0, splitX), height);
            UpscaleResultClip.Rect = new Rect(
                splitX,
                0,
                Math.Max(0, width - splitX),
                height);
            UpscaleDivider.Margin = new Thickness(splitX, 0, 0, 0);
        }
        /// <summary>
        /// Fits the left image's aspect ratio into the overlay by trying full width first and
        /// falling back to full height. In an 800x600 overlay, a 4000x2000 image (ratio 2) fits as
        /// 800x400. A 1000x2000 image (ratio 0.5) would need 800x1600, which is too tall, so it
        /// becomes 300x600. The zoom is then clamped and scales that fitted size.
        /// </summary>
        private void UpdateUpscaleComparisonPlane()
        {
            var containerWidth = UpscaleCompareOverlay.ActualWidth;
            var containerHeight = UpscaleCompareOverlay.ActualHeight;
            // With no layout yet or no loaded image (size zeroed by a hide), the previous plane is
            // left as it is.
            if (containerWidth <= 0 || containerHeight <= 0
                || _upscaleOriginalPixelWidth == 0
                || _upscaleOriginalPixelHeight == 0)
            {
                return;
            }
            var imageRatio = _upscaleOriginalPixelWidth
                / (double)_upscaleOriginalPixelHeight;
            var fittedWidth = containerWidth;
            var fittedHeight = fittedWidth / imageRatio;
            if (fittedHeight > containerHeight)
            {
                fittedHeight = containerHeight;
                fittedWidth = fittedHeight * imageRatio;
            }
            // The zoom is clamped again against the new fitted and container sizes before it is
            // applied.
            _upscaleZoom = _upscaleZoom.Clamped(
                fittedWidth,
                fittedHeight,
                containerWidth,
                containerHeight);
            UpscaleCompareImagePlane.Width = fittedWidth * _upscaleZoom.Scale;
            UpscaleCompareImagePlane.Height = fittedHeight * _upscaleZoom.Scale;
            UpscaleComparePan.X = _upscaleZoom.PanX;
            UpscaleComparePan.Y = _upscaleZoom.PanY;
            UpdateUpscaleZoomLabel();
            // Stored for the wheel and pan handlers, which pass the last fitted size to
            // UpscaleZoom.
            _upscaleFittedWidth = fittedWidth;
            _upscaleFittedHeight = fittedHeight;
        }
        /// <summary>
        /// At fitted scale the label lists the available gestures; once zoomed it leads with the
        /// zoom's own description.
        /// </summary>
        private void UpdateUpscaleZoomLabel()
            => UpscaleZoomLabel.Text = _upscaleZoom.IsFitted
                ? "Ctrl+휠 확대 · Ctrl+끌기 이동 · 더블클릭 원래대로"
                : _upscaleZoom.Describe() + " · Ctrl+끌기 이동 · 더블클릭 원래대로";
        /// <summary>
        /// Zooms only while Ctrl is held. The zoom is centred on the pointer, given as an offset
        /// from the overlay's centre: in an 800-wide overlay, a pointer at x 600 gives +200.
        /// </summary>
        private void OnUpscaleCompareWheelChanged(
            object sender,
            PointerRoutedEventArgs e)
        {
            if (!PhysicalKeys.IsControlDown)
            {
                return;
            }
            var point = e.GetCurrentPoint(UpscaleCompareOverlay);
            // Integer division: a delta of 240 gives 2 notches and -120 gives -1, while smaller
            // high-resolution deltas give 0 and are ignored.
            var notches = point.Properties.MouseWheelDelta / 120;
            if (notches == 0)
            {
                return;
            }
            var container = UpscaleCompareOverlay;
            _upscaleZoom = _upscaleZoom.Stepped(
                notches,
                point.Position.X - container.ActualWidth / 2,
                point.Position.Y - container.ActualHeight / 2,
                _upscaleFittedWidth,
                _upscaleFittedHeight,
                container.ActualWidth,
                container.ActualHeight);
            // Both plane and clip are refreshed, because zooming changes the plane's size.
            UpdateUpscaleComparisonPlane();
            UpdateUpscaleComparisonClip();
            e.Handled = true;
        }
        /// <summary>
        /// A double tap returns to the fitted view and lays the plane out again.
        /// </summary>
        private void OnUpscaleCompareDoubleTapped(
            object sender,
            DoubleTappedRoutedEventArgs e)
        {
            _upscaleZoom = UpscaleZoom.Fitted;
            UpdateUpscaleComparisonPlane();
            UpdateUpscaleComparisonClip();
            e.Handled = true;
        }
        /// <summary>
        /// Sets the fitted state without relayout; the next plane update applies it.
        /// </summary>
        private void ResetUpscaleZoom()
            => _upscaleZoom = UpscaleZoom.Fitted;
        /// <summary>
        /// Bumping the counter makes any load still in flight discard its bitmaps. Zeroing the
        /// pixel size makes UpdateUpscaleComparisonPlane do nothing until the next load.
        /// </summary>
        private void HideUpscaleComparisonOverlay()
        {
            _upscaleComparisonLoadVersion++;
            UpscaleCompareOverlay.Visibility = Visibility.Collapsed;
            _upscaleOriginalPixelWidth = 0;
            _upscaleOriginalPixelHeight = 0;
            DisposeComparisonSources();
            ClearDropComparison();
        }
        private void DisposeComparisonSources()
            => DisposeSources(UpscaleOriginalImage, UpscaleResultImage);
        /// <summary>
        /// Collects the sources first, detaches them from every image, and only then disposes them,
        /// so no Image is left showing a disposed source. Sources that are not IDisposable become
        /// null and are skipped.
        /// </summary>
        static void DisposeSources(params Image[] images)
        {
            var disposables = images.Select(i => i.Source as IDisposable).ToArray();
            foreach (var image in images) image.Source = null;
            foreach (var disposable in disposables)
                disposable?.Dispose();
        }
        private void BeginDeleteCurrentBook()
        {
            _ = DeleteCurrentBookAsync();
        }
        private async Task DeleteCurrentBookAsync()
        {
            // Prefers the file currently shown and falls back to the open book's path.
            var path = _displayedFile.Path ?? _currentBookPath;
            if (path is null) { Notify("열린 책이 없습니다."); return; }
            var mode = _settings.Filing.DeleteMode;
            // 별칭 확인은 디스크를 건드린다. 바로 지우는 경로에서는 하지 않는다.
            var recycle = mode == BookDeleteMode.DeletePermanently ? default(RecycleCheck) : await Task.Run(() => _eraser.CheckRecycle(path),
                _closing.Token).ConfigureAwait(true);
            // In permanent mode no recycle check runs, so canRecycle is forced true and the policy
            // never reads the default RecycleCheck.
            var canRecycle = mode == BookDeleteMode.DeletePermanently || recycle.CanRecycle;
            // Short-circuits: the dialog is shown only when the policy asks for confirmation;
            // otherwise the action counts as confirmed.
            var confirmed = !BookDeletePolicy.NeedsConfirmation(mode, canRecycle) || await ConfirmDeleteAsync(path, mode, canRecycle, recycle);
            // The policy maps mode, confirmation and recycle ability to one action; None means the
            // file stays and the user is told so.
            var action = BookDeletePolicy.Resolve(mode, confirmed, canRecycle);
            if (action == BookDeleteAction.None) { Toast.Post("지우지 않았습니다. 파일은 그대로입니다."); return; }

            BookDeleteResult result;
            // Cancellation through the window-closing token ends the method silently, without
            // updating the view.
            try { result = await _eraser.EraseAsync(path, action, TakeOpenBook(), _closing.Token).ConfigureAwait(true); }
            catch (OperationCanceledException) { return; }
            // The view's book state is cleared whenever the eraser closed the book, even if the
            // deletion itself failed.
            if (result.BookWasClosed) { _currentBookPath = null; _displayedFile.Clear(); _filter?.OpenBook((string?)null); }
            var message = DeleteText.Describe(result);
            if (!result.IsDeleted)
            {
                if (result.BookWasClosed) DropHeldFrame();
                Toast.Post(message);
                return;
            }
            // 지웠으니 필터 이력에서도 뺀다. 남겨 두면 Restore 가 없는 파일로 창을 연다.
            ForgetFiledBook(path);
            await AdvanceAfterFilingAsync(path, message, restoreFilter: false, rememberAsLast: true).ConfigureAwait(true);
        }
        /// <summary>삭제 확인 창.</summary>
        private async Task<bool> ConfirmDeleteAsync(string path, BookDeleteMode mode, bool canRecycle, RecycleCheck recycle)
        {
            // Without a XamlRoot no dialog can be shown, and that counts as not confirmed. The
            // wording covers three cases: permanent deletion, recycling, and recycling impossible,
            // where the primary button offers permanent deletion. Enter maps to the primary button
            // only when DeleteConfirmDefault allows it.
            var host = Content?.XamlRoot;
            if (host is null) return false;
            var permanent = mode == BookDeleteMode.DeletePermanently;
            var dialog = new ContentDialog
            {
                XamlRoot = host,
                Title = permanent ? "완전히 지울까요?" : canRecycle ? "휴지통으로 보낼까요?" : "휴지통에 넣을 수 없습니다",
                Content = permanent ? $"{Path.GetFileName(path)}\n\n되돌릴 수 없습니다. 휴지통에도 남지 않습니다."
                    : canRecycle ? $"{Path.GetFileName(path)}\n\n휴지통으로 보냅니다. 나중에 되돌릴 수 있습니다."
                    : RecycleText.ConfirmBody(Path.GetFileName(path), recycle),
                PrimaryButtonText = !permanent && canRecycle ? "휴지통으로" : "완전히 지우기",
                CloseButtonText = "취소",
                DefaultButton = XView.App.Dialogs.DeleteConfirmDefault.EnterConfirms(mode, canRecycle) ? ContentDialogButton.Primary : ContentDialogButton.Close,
            };
            return await XView.App.Dialogs.ModalDialog.ShowModalAsync(dialog) == ContentDialogResult.Primary;
        }
    private void RotateCurrentMonitorClockwise()
        => _ = RotateCurrentMonitorAsync();
    /// <summary>
    /// The native rotation runs on a worker thread, and every attempt, failed or not, is logged
    /// with device, both orientations and the result code. Only code 0 counts as success.
    /// </summary>
    private async Task RotateCurrentMonitorAsync()
    {
        var window = WindowNative.GetWindowHandle(this);
        var (code, device, original, rotated) = await Task.Run(() =>
            DisplayRotation.TryRotateClockwise(window))
            .ConfigureAwait(true);
        DiagnosticLog.Write(
            "monitor-rotate",
            @"device=" + device
            + " from=" + original.Orientation
            + " to=" + rotated.Orientation
            + " size=" + rotated.PelsWidth + "x" + rotated.PelsHeight
            + " code=" + code);
        if (code != 0)
        {
            Notify("모니터를 돌리지 못했습니다: " + DisplayChangeText.Describe(code));
            return;
        }
        // Only the first original orientation per device is kept, so after several turns a restore
        // still returns to the state before the first one.
        if (device is not null && !_rotatedMonitors.ContainsKey(device))
        {
            _rotatedMonitors[device] = original;
        }
        Notify("이 모니터를 90° 돌렸습니다. 네 번 누르면 제자리이고, "
            + "xview 를 끄면 원래대로 돌아갑니다.");
    }
    // 디스플레이를 바꿨으면 어떤 종료 경로로 나가든 원래 방향으로 되돌린다.
    // 화면을 돌린 채 남겨 두면 사용자의 모니터 설정까지 바꾸는 셈이 된다.
    private async Task RestoreRotatedMonitorsAsync()
    {
        // Nothing to restore means no work at all on the exit path.
        if (_rotatedMonitors.Count == 0)
        {
            return;
        }
        // The entries are snapshotted and the dictionary cleared before any await, so a second
        // call during the restore finds nothing and the loop never enumerates a dictionary that
        // may change.
        var pending = _rotatedMonitors.ToArray();
        _rotatedMonitors.Clear();
        // Devices are restored one at a time; a failing code is only logged and does not stop the
        // rest.
        foreach (var (device, original) in pending)
        {
            var code = await Task.Run(
                () => DisplayRotation.TryApply(device, original))
                .ConfigureAwait(true);
            DiagnosticLog.Write(
                "monitor-rotate-restored",
                @"device=" + device
                + " to=" + original.Orientation
                + " size=" + original.PelsWidth + "x" + original.PelsHeight
                + " code=" + code);
        }
    }

        /// <summary>
        /// Turns a drop into either a comparison or an ordinary open. The deferral is completed in
        /// finally on every path, including uncaught exceptions, so the drag operation is not left
        /// pending.
        /// </summary>
        private async Task AcceptDropAsync(
            DataPackageView view,
            DropAction action,
            DragOperationDeferral deferral)
        {
            try
            {
                var paths = await DroppedPaths.ExtractAsync(view)
                    .ConfigureAwait(true);
                if (action == DropAction.Compare)
                {
                    BeginCompareWithDropped(paths);
                }
                else
                {
                    OpenPathBatch(paths, OpenOrigin.OleDrop);
                }
            }
            catch (Exception error)
                when (error is InvalidOperationException
                    or UnauthorizedAccessException
                    or IOException)
            {
                Notify("끌어다 놓기를 처리하지 못했습니다: " + error.Message);
            }
            finally
            {
                deferral.Complete();
            }
        }
        /// <summary>
        /// The first openable path is opened at once. The rest are queued as a batch unless a
        /// multi-path file-association open produced a folder view of the selection.
        /// </summary>
        private void OpenPathBatch(
            IReadOnlyList<string> paths,
            OpenOrigin origin)
        {
            var plan = OpenBatchPlan.From(paths);
            if (plan.First is not { } first)
            {
                return;
            }
            InvalidateNeighbors();
            // The assignment runs only when both earlier conditions hold, because of
            // short-circuiting. It then sets _folderList even when FromSelectedPaths returns null,
            // and in that case selectedFolderView is false.
            var selectedFolderView =
                origin == OpenOrigin.FileAssociation
                && paths.Count > 1
                && (_folderList = BookNeighborhood.FromSelectedPaths(paths))
                is not null;
            BeginOpen(first, origin);
            if (plan.NeedsQueue && !selectedFolderView)
            {
                BeginBatch(paths);
            }
        }
        /// <summary>
        /// Replaces any running batch. Done starts at 1 because the first path is already opening,
        /// and the same source instance goes to RunBatchAsync so it can later tell whether it is
        /// still the current batch.
        /// </summary>
        private void BeginBatch(IReadOnlyList<string> paths)
        {
            CancelBatch();
            _batchTotal = paths.Count;
            _batchDone = 1;
            BatchProgress.Maximum = paths.Count;
            BatchBar.Visibility = Visibility.Visible;
            UpdateBatchBar();
            var batch = new CancellationTokenSource();
            _batch = batch;
            _ = RunBatchAsync(paths, batch);
        }
        /// <summary>
        /// Starts at index 1, since index 0 was opened directly. Each existence check runs on a
        /// worker thread. A missing path shrinks the total: of 5 paths with 2 missing, the bar ends
        /// at 3 total.
        /// </summary>
        private async Task RunBatchAsync(
            IReadOnlyList<string> paths,
            CancellationTokenSource batch)
        {
            var ct = batch.Token;
            try
            {
                for (var i = 1; i < paths.Count; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    var path = paths[i];
                    var exists = await Task.Run(
                        () => BookPathExists(path), ct)
                        .ConfigureAwait(true);
                    if (exists)
                    {
                        _queue.Add(path);
                    }
                    else
                    {
                        _batchTotal--;
                    }
                    UpdateBatchBar();
                }
                // Only raised, never lowered here, so an already known next file is not lost.
                _hasNextFile = _hasNextFile || _queue.Count > 0;
                PublishViewerStatus();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception error) when (
                error is IOException or UnauthorizedAccessException)
            {
                Notify("배치 추가에 실패했습니다: " + error.Message);
            }
            finally
            {
                // Clears the field only if no newer batch or cancel replaced it. The source is
                // always disposed by this run, its only owner after start.
                if (ReferenceEquals(_batch, batch))
                {
                    _batch = null;
                }
                batch.Dispose();
                UpdateBatchBar();
            }
        }
        private void OnCancelBatchClick(object sender, RoutedEventArgs e)
        {
            CancelBatch();
            Toast.Post("대기열을 비웠습니다.");
        }
        /// <summary>
        /// Cancels and forgets the running batch, whose own finally disposes the source, then
        /// empties the queue and hides the bar.
        /// </summary>
        private void CancelBatch()
        {
            _batch?.Cancel();
            _batch = null;
            _queue.Clear();
            _batchTotal = 0;
            _batchDone = 0;
            BatchBar.Visibility = Visibility.Collapsed;
        }
        /// <summary>
        /// The bar stays visible while a run is active or paths are queued. Max(1, …) keeps the
        /// maximum positive when every queued path turned out to be missing.
        /// </summary>
        private void UpdateBatchBar()
        {
            if (_batch is null && _queue.Count == 0)
            {
                BatchBar.Visibility = Visibility.Collapsed;
                return;
            }
            BatchBar.Visibility = Visibility.Visible;
            BatchProgress.Maximum = Math.Max(1, _batchTotal);
            BatchProgress.Value = _batchDone;
            BatchText.Text = $"{_batchTotal}개 중 {_batchDone}개 배치 추가";
        }
        /// <summary>
        /// A directory always counts. A file counts only when its name is classified as an archive
        /// or an image.
        /// </summary>
        private static bool BookPathExists(string path)
        {
            if (Directory.Exists(path))
            {
                return true;
            }
            return File.Exists(path)
                && (BookPathClassifier.IsArchiveName(
                        Path.GetFileName(path.AsSpan()))
                    || ImageEntryClassifier.IsImageName(
                        Path.GetFileName(path.AsSpan())));
        }
        void IFolderListCommands.FindDuplicates() => _ = FindDuplicatesAsync();
        /// <summary>
        /// Scans each directory at most once per visit; the comparison ignores case. The old
        /// highlight is cleared at once so it never marks files from the previous folder.
        /// </summary>
        private void BeginAutomaticDuplicateScan(BookNeighborhood list)
        {
            if (string.Equals(
                    _duplicateScanDirectory,
                    list.DirectoryPath,
                    StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            _duplicateScanDirectory = list.DirectoryPath;
            _duplicateResult = null;
            ViewerHost.ApplyFolderListDuplicates(Array.Empty<string>());
            _ = DetectDuplicatesAsync(list);
        }
        private async Task DetectDuplicatesAsync(BookNeighborhood list)
        {
            // While another scan or sweep is running this one is skipped, and the marker is
            // released so a later visit to the same folder can try again.
            if (_duplicates is not null)
            {
                if (string.Equals(
                        _duplicateScanDirectory,
                        list.DirectoryPath,
                        StringComparison.OrdinalIgnoreCase))
                {
                    _duplicateScanDirectory = null;
                }
                return;
            }
            var result = await ScanDuplicatesAsync(list)
                .ConfigureAwait(true);
            // A null result means the scan was cancelled. Cancelling or failing frees the marker
            // for a retry, but only a real failure is reported.
            if (result is null || !result.IsSuccess)
            {
                if (string.Equals(
                        _duplicateScanDirectory,
                        list.DirectoryPath,
                        StringComparison.OrdinalIgnoreCase))
                {
                    _duplicateScanDirectory = null;
                }
                if (result is not null && !result.IsSuccess)
                {
                    Notify(DuplicateText.Describe(result.Error));
                }
                return;
            }
            // The result is dropped if the folder list moved to another directory while the scan
            // ran.
            if (_folderList is not { } current
                || !string.Equals(
                    current.DirectoryPath,
                    result.DirectoryPath,
                    StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            _duplicateResult = result;
            ApplyDuplicateHighlight(result);
            // The count is the total over all groups: groups of 2 and 3 files give 5.
            if (result.Groups.Count > 0)
            {
                var count = result.Groups.Sum(group
                    => group.FileNames.Count);
                Toast.Post(
                    $"내용이 같은 파일 {count}개를 찾았습니다. 노란 항목에서 우클릭해 정리할 수 있습니다.");
            }
        }
        /// <summary>
        /// Flattens every group's names into one case-insensitive set for the folder list's
        /// highlight.
        /// </summary>
        private void ApplyDuplicateHighlight(
            DuplicateScanResult result)
        {
            var names = new HashSet<string>(
                StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < result.Groups.Count; i++)
            {
                var group = result.Groups[i];
                for (var j = 0; j < group.FileNames.Count; j++)
                {
                    names.Add(group.FileNames[j]);
                }
            }
            ViewerHost.ApplyFolderListDuplicates(names);
        }
        /// <summary>
        /// Manual scan: it needs an open folder, refuses to start while a scan or sweep runs, and
        /// ends in the review dialog whenever groups are found.
        /// </summary>
        private async Task FindDuplicatesAsync()
        {
            if (_folderList is not { } list)
            {
                Notify("먼저 책을 하나 열어야 그 폴더를 검사할 수 있습니다.");
                return;
            }
            if (_duplicates is not null)
            {
                Notify("중복 검사가 이미 돌고 있습니다.");
                return;
            }
            // A successful cached result for the same folder is reused rather than scanning again,
            // unless it was made for another open book: its keepers could then name this one.
            var result = _duplicateResult is { } current
                && current.IsSuccess
                && string.Equals(
                    current.DirectoryPath,
                    list.DirectoryPath,
                    StringComparison.OrdinalIgnoreCase)
                && current.Groups.All(group
                    => !group.FileNames.Contains(list.CurrentName, StringComparer.OrdinalIgnoreCase)
                    || string.Equals(group.KeepName, list.CurrentName, StringComparison.OrdinalIgnoreCase))
                ? current
                : await ScanDuplicatesAsync(list).ConfigureAwait(true);
            // Null comes only from a cancelled scan, which needs no message.
            if (result is null)
            {
                return;
            }
            if (!result.IsSuccess)
            {
                Notify(DuplicateText.Describe(result.Error));
                return;
            }
            if (result.Groups.Count == 0)
            {
                Notify(DuplicateText.DescribeNothingFound(result));
                return;
            }
            _duplicateResult = result;
            ApplyDuplicateHighlight(result);
            await ReviewAndSweepAsync(result, list.CurrentName)
                .ConfigureAwait(true);
        }
        /// <summary>
        /// Lets the reader choose what goes (nothing is removed without this dialog), then sweeps
        /// the chosen copies and refreshes the folder list around what is left.
        /// </summary>
        private async Task ReviewAndSweepAsync(DuplicateScanResult result, string currentName)
        {
            if (Content?.XamlRoot is not { } root) return;
            var directory = result.DirectoryPath;
            var dialog = new DuplicateReviewDialog(result, currentName, RecycleBinProbe.Probe(directory))
            {
                XamlRoot = root
            };
            if (await ModalDialog.ShowModalAsync(dialog).ConfigureAwait(true) != ContentDialogResult.Primary)
            {
                return;
            }
            // An empty selection ends here without touching the folder.
            var removals = dialog.SelectedRemovals();
            if (removals.Count == 0) return;

            // The sweep shares the scan's bar and its cancel button.
            var sweep = CancellationTokenSource.CreateLinkedTokenSource(_closing.Token);
            // Holding the sweep in _duplicates blocks new scans and points the cancel button at
            // this sweep.
            _duplicates = sweep;
            ShowDuplicateBar("중복 정리: 지우는 중", indeterminate: false);
            DuplicateSweepResult swept;
            try
            {
                // The files go to the recycle bin unless the dialog chose permanent deletion.
                swept = await _sweeper.SweepAsync(
                        directory,
                        removals,
                        !dialog.DeletePermanently,
                        new Progress<DuplicateScanProgress>(ReportDuplicateProgress),
                        sweep.Token)
                    .ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                // A cancelled sweep returns before the refresh below, so the previous result and
                // highlight stay as they were.
                return;
            }
            finally
            {
                _duplicates = null;
                sweep.Dispose();
                HideDuplicateBar();
            }
            Notify(DuplicateText.Describe(swept));
            // The folder changed: the old result and its highlight no longer hold.
            _duplicateResult = null;
            _duplicateScanDirectory = null;
            ViewerHost.ApplyFolderListDuplicates(Array.Empty<string>());
            // Neighbours are rebuilt around the open book so the list no longer shows removed
            // files.
            InvalidateNeighbors();
            if (_currentBookPath is { } current)
            {
                await RefreshNeighborsAsync(current).ConfigureAwait(true);
            }
        }
        /// <summary>
        /// The bar starts at zero every time and takes the caller's text and mode.
        /// </summary>
        private void ShowDuplicateBar(string text, bool indeterminate)
        {
            DuplicateBarText.Text = text;
            DuplicateProgress.IsIndeterminate = indeterminate;
            DuplicateProgress.Value = 0;
            DuplicateBar.Visibility = Visibility.Visible;
        }
        private void HideDuplicateBar()
        {
            DuplicateBar.Visibility = Visibility.Collapsed;
            DuplicateProgress.IsIndeterminate = false;
        }
        /// <summary>
        /// Each report replaces the bar's text and switches its mode to match whether a total is
        /// known.
        /// </summary>
        private void ReportDuplicateProgress(DuplicateScanProgress progress)
        {
            DuplicateBarText.Text = DuplicateText.Describe(in progress);
            // A phase with no known total keeps the bar moving instead of standing at zero.
            DuplicateProgress.IsIndeterminate = progress.Total <= 0;
            if (progress.Total > 0)
            {
                // The bar holds a 0-to-1 fraction: 30 done of 120 gives 0.25.
                DuplicateProgress.Value = Math.Clamp(progress.Done / (double)progress.Total, 0, 1);
            }
        }
        /// <summary>
        /// Cancels whichever scan or sweep currently owns the field; with none running it does
        /// nothing.
        /// </summary>
        private void OnCancelDuplicatesClick(object sender, RoutedEventArgs e)
            => _duplicates?.Cancel();
        /// <summary>
        /// 폴더를 훑는 동안은 진행 막대를 보이고, 끝나면 치운다. 호출부는
        /// 결과만 본다.
        /// </summary>
        private async Task<DuplicateScanResult?> ScanDuplicatesAsync(
            BookNeighborhood list)
        {
            // Linking to the window-closing token makes a closing window cancel the scan as well
            // as the cancel button.
            var scan = CancellationTokenSource.CreateLinkedTokenSource(
                _closing.Token);
            _duplicates = scan;
            ShowDuplicateBar("중복 검사: 폴더를 훑는 중", indeterminate: true);
            try
            {
                var progress = new Progress<DuplicateScanProgress>(
                    ReportDuplicateProgress);
                return await DuplicateScanner.ScanAsync(
                        list.DirectoryPath,
                        list.CurrentName,
                        progress,
                        scan.Token)
                    .ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                // Null signals cancellation and differs from a result whose IsSuccess is false.
                return null;
            }
            finally
            {
                // Runs on every exit, so the field is freed and the bar is hidden even when the
                // scanner throws.
                _duplicates = null;
                scan.Dispose();
                HideDuplicateBar();
            }
        }
    }
}
