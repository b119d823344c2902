using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Graphics;
using WinRT.Interop;
using XView.Abstractions;
using XView.App.Composition;
using XView.Core.Library;
using XView.Core.Pipeline;
using XView.App.Compare;
using XView.App.Controls;
using XView.App.Diagnostics;
using XView.App.Dialogs;
using XView.App.Input;
using XView.App.Menu;
using XView.App.Overlays;
using XView.App.Panes;
using XView.App.Rendering;
using XView.App.Settings;
using XView.App.Translate;
using XView.App.Update;
using XView.App.Upscale;
using XView.Core.Geo;
using XView.Core.Raster;
using WinSize = Windows.Foundation.Size;
using XView.Render.Layout;
using XView.Render.Viewport;

namespace XView.App;

/// <summary>
/// The single window. Only native interactive presents come here;
/// no XAML image control ever holds a page.
/// </summary>
public sealed partial class MainWindow : Window, IViewerCommands, IShellCommands, IFilingSlotCommands,
    IFolderListCommands
{
    /// <summary>
    /// A failing open used to leave the book running, so the surface still shows the plug of a book
    /// that is gone — the screen corrupted (viewer-black.png) and, moreover, the wheel then browsed thin
    /// air instead of reporting anything. A read failure is an error of the opening, not of the book.
    /// </summary>
    private void HandleOpenFailure(in BookOpenResult result, OpenOrigin origin, string path,
        long requestId, bool quietWhenMissing)
    {
        OpenDiagnosticLog.Completed(origin, path, requestId, false, result.Error.ToString());
        // A neighbour listing taken before this open names files the new volume may not have:
        InvalidateNeighbors();
        // And the position describes a book that is no longer open. The book-load error path does the
        // same clear — the outcome-driven model ran the book too long without ending the position.
        ViewerHost.ClearFolderPosition();
        // Cleared on failure so a progress display held back for the first content is not left
        // suppressed.
        _suppressOpenProgressUntilContent = false;
        // The error decides whether the current book is dropped entirely or only the held frame.
        // Clearing resets every field that names the book, so copy and compare find nothing to act
        // on.
        if (XView.App.Composition.OpenFailureViewPolicy.ClearsCurrent(result.Error))
        {
            _currentBookPath    = null;
            _currentGeo         = default;
            _clipboardProvider  = null;
            _folderPagePaths    = null;
            _folderPageTitle    = null;
            _loop?.Post(new RenderCommand(RenderCommandKind.CloseBook));
        }
        // A failure this open caused, on a book that is already open: the book's own surface, caches
        // and page count are untouched, so only the held frame goes.
        else DropHeldFrame();
        // A missing file is reported by the toast the caller already fired: a second, generic toast
        // here says the same thing a second way, and on a second line it falls under the first.
        if (!quietWhenMissing || result.Error != OpenError.NotFound)
            Notify(result.Error == OpenError.NotFound ? "파일 없음: " + path
                : $"열지 못했습니다 ({result.Error}): {result.Detail ?? path}");
    }

    /// <summary>
    /// A toolbar zoom mutates the viewport, so the status line names it once the render thread has the
    /// number; a page change or a fit reset shows none until the reader touches the zoom again.
    /// </summary>
    private void RequestZoomNotice() => _zoomNoticeRequested = true;

    /// <summary>
    /// The rail lists every book the folder holds, and the marker follows the book on screen.
    /// Full enumeration runs once per folder; an already covered folder only moves the marker,
    /// which is a field write rather than a second trip through the library. A failed listing is
    /// treated as no neighbourhood, which is also what a folder that was open but is gone means.
    /// </summary>
    /// <remarks>
    /// A cancellation that races the click must not surface: if the book failed to open, the failure
    /// branch already cleared the state, so this simply finds nothing to show the next time it asks.
    /// </remarks>
    private async Task RefreshNeighborsAsync(string path)
    {
        try
        {
            var listing = await FolderListAsync(path).ConfigureAwait(true);
            // A null listing and an empty filtered listing are treated the same: no previous file,
            // and next only while the queue still holds a book.
            if (listing is null)
            {
                ViewerHost.ClearFolderPosition();
                _hasPreviousFile = false;
                // The queue can still supply a next book when the folder gives none.
                _hasNextFile = _queue.Count > 0;
                PublishViewerStatus();
                return;
            }
            // A filter that hides every entry, including the current book, leaves no position to
            // mark.
            if (FolderListPresentation.Resolve(listing.Count, listing.Entries.Count,
                    !string.IsNullOrWhiteSpace(_settings.View.FolderListFilter), listing.OmittedCount) ==
                FolderListShowing.EmptyWithReason)
            {
                ViewerHost.ClearFolderPosition();
                _hasPreviousFile = false;
                _hasNextFile = _queue.Count > 0;
                PublishViewerStatus();
                return;
            }
            PublishFolderList();
        }
        catch (OperationCanceledException) { }
    }

    private async Task<BookNeighborhood?> FolderListAsync(string path)
    {
        var warm = _folderList;
        // A warm listing that covers this path only moves its marker, with no trip through the
        // library; it is also stored back so the marker survives.
        if (warm is not null && warm.Covers(path)) return _folderList = warm.WithCurrent(path);

        var result = await _neighbors.GetAsync(path, CurrentFolderListExtensions(),
            _closing.Token).ConfigureAwait(true);
        var neighborhood = result.Neighborhood;
        // Arrangement and name filter are applied once per fetch and cached together, so a warm
        // hit returns the already-filtered list.
        return neighborhood is null
            ? null
            : _folderList = neighborhood.WithArrangement(CurrentArrangement(neighborhood.DirectoryPath))
                .WithNameFilter(_settings.View.FolderListFilter);
    }

    /// <summary>
    /// A removal is a move the library did not make, so its answer is no longer true.
    /// Called from the removal's continuation rather than before it: a cached answer served to a
    /// concurrent reader while the move is still in flight would name a sibling that is about to vanish.
    /// </summary>
    private void InvalidateNeighbors()
    {
        // Both the service cache and the local copy are dropped; clearing one alone would let the
        // other serve a stale sibling.
        _neighbors.Invalidate();
        _folderList = null;
    }

    /// <summary>
    /// Where browsing should move once <paramref name="path"/> is gone — the same book paging would have
    /// opened — or null when none exists.
    /// </summary>
    private async Task<string?> SiblingAfterRemovalPathAsync(string path, bool usePreviousAtEnd)
    {
        try
        {
            // A cancelled listing is treated as no sibling rather than an error.
            var neighborhood = await FolderListAsync(path).ConfigureAwait(true);
            return RemovedBookAdvance.Select(neighborhood, usePreviousAtEnd);
        }
        catch (OperationCanceledException) { return null; }
    }

    /// <summary>
    /// Next/previous file. A queued batch supplies the next book before the folder does; going back
    /// always walks the folder. Past either end of the folder the edge notice says so.
    /// </summary>
    private async Task OpenSiblingAsync(bool forward)
    {
        // A pending batch queue takes priority over folder neighbours, but only when moving
        // forward; going back always uses the folder list.
        if (forward && _queue.Count > 0)
        {
            string target = _queue[0];
            _queue.RemoveAt(0);
            // The batch counter and bar are updated before opening, so progress shows even if the
            // open fails later.
            _batchDone++;
            UpdateBatchBar();
            BeginOpen(target, OpenOrigin.Internal);
            return;
        }

        string? currentBookPath = _currentBookPath;
        if (currentBookPath is null)
        {
            Notify("먼저 책을 하나 열어야 이웃 파일로 넘어갈 수 있습니다.");
            return;
        }

        try
        {
            // The file on screen, not the one opened: a folder-page book turns through its folder's
            // files, and the list marker follows the page.
            var neighborhood = await FolderListAsync(_displayedFile.Path ?? currentBookPath).ConfigureAwait(true);
            if (neighborhood is null)
            {
                Notify("같은 폴더의 책 목록을 읽지 못했습니다.");
                return;
            }
            // Target is checked for null too, because a successful TryGet may still yield no path;
            // both cases show the edge notice.
            if (!(forward ? neighborhood.TryGetNext(out string? target) : neighborhood.TryGetPrevious(out target)) ||
                target is null)
            {
                ShowEdgeNotice(forward ? "파일 끝" : "파일 처음");
                return;
            }
            BeginOpen(target, OpenOrigin.Internal);
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Shows the warm listing in the folder panel and derives the previous/next-file state from it.
    /// </summary>
    private void PublishFolderList()
    {
        if (_folderList is not { } list) return;
        BookListArrangement arrangement = CurrentArrangement(list.DirectoryPath);
        ViewerHost.ShowFolderPosition(list.DirectoryPath, list.Names, list.CurrentIndex, list.Entries.Count,
            list.OmittedCount);
        ViewerHost.ApplyFolderListArrangement(arrangement.Sort, arrangement.Descending, arrangement.Hidden.Count > 0);
        _hasPreviousFile = list.HasPrevious;
        // The queue can still supply a next book when the folder gives none.
        _hasNextFile = list.HasNext || _queue.Count > 0;
        PublishViewerStatus();
        StartupTrace.MarkOnce("folder-list-published", ref _folderListMarked);
        BeginAutomaticDuplicateScan(list);
    }

    /// <summary>The file kinds the folder panel lists, from the view settings.</summary>
    private FolderListExtensions CurrentFolderListExtensions() =>
        FolderListExtensions.Parse(_settings.View.FolderListUncheckedExtensions, _settings.View.FolderListCustomExtensions);

    /// <summary>The folder's remembered order and hidden names; a folder never arranged gets the saved sort.</summary>
    private BookListArrangement CurrentArrangement(string directoryPath) =>
        _arrangements.Get(directoryPath, _settings.View.FolderListSort, _settings.View.FolderListSortDescending);

    /// <summary>
    /// A folder-page book turns its pages through the files of one folder, so the marker in the file
    /// list follows the page on screen.
    /// </summary>
    private void FollowFolderPageInFileList(in FrameStatus status)
    {
        if (_folderPagePaths?.AtOrNull(status.CurrentIndex) is not { } pagePath) return;
        if (_folderList is not { } list || !list.Covers(pagePath)) return;
        _folderList = list.WithCurrent(pagePath);
        PublishFolderList();
    }

    /// <summary>
    /// Re-applies the folder's arrangement (changed first, when a change is given and remembered)
    /// and the name filter to the warm listing, then shows it. No trip through the library.
    /// </summary>
    private void RearrangeFolderList(Func<BookListArrangement, BookListArrangement>? change)
    {
        if (_folderList is not { } list) return;
        string directory = list.DirectoryPath;
        BookListArrangement arrangement = CurrentArrangement(directory);
        if (change is not null)
        {
            arrangement = change(arrangement);
            _arrangements.Remember(directory, arrangement);
        }
        _folderList = list.WithArrangement(arrangement).WithNameFilter(_settings.View.FolderListFilter);
        PublishFolderList();
    }

    /// <summary>Shows or hides the folder panel; with no folder to show, says so.</summary>
    public void ToggleFolderList()
    {
        if (!ViewerHost.ToggleFolderList()) Notify("먼저 책을 하나 열어야 폴더 목록을 볼 수 있습니다.");
    }

    // --- IFolderListCommands: the panel has already applied its own change; these keep it ---

    void IFolderListCommands.OpenBook(string path) => BeginOpen(path, OpenOrigin.Internal);

    void IFolderListCommands.SetFolderListPinned(bool pinned)
    {
        ViewerHost.IsFolderListPinned = pinned;
        RequestViewPreferenceSave();
    }

    void IFolderListCommands.SetFolderListWidth(double width)
    {
        _settings = _settings with { View = _settings.View with { FolderListWidth = width } };
        RequestSave();
    }

    void IFolderListCommands.SetFolderListDock(bool right)
    {
        ViewerHost.IsFolderListDockedRight = right;
        RequestViewPreferenceSave();
    }

    void IFolderListCommands.SetFolderListOpacity(double opacity)
    {
        _settings = _settings with { View = _settings.View with { FolderListOpacity = opacity } };
        RequestSave();
    }

    void IFolderListCommands.SetFolderListFilter(string expression)
    {
        _settings = _settings with { View = _settings.View with { FolderListFilter = expression ?? string.Empty } };
        RearrangeFolderList(null);
        RequestSave();
    }

    void IFolderListCommands.SortFolderList(BookListSortKey key, bool descending)
    {
        // The chosen sort is also the one a folder never arranged before starts with.
        _settings = _settings with
        {
            View = _settings.View with { FolderListSort = key, FolderListSortDescending = descending }
        };
        RearrangeFolderList(arrangement => arrangement.WithSort(key, descending));
        RequestSave();
    }

    void IFolderListCommands.HideFromFolderList(string name) =>
        RearrangeFolderList(arrangement => arrangement.WithHidden(name));

    void IFolderListCommands.RestoreFolderList() =>
        RearrangeFolderList(arrangement => arrangement.WithAllVisible());

    void IFolderListCommands.ReorderFolderList(int fromIndex, int toIndex)
    {
        if (_folderList is not { } list) return;
        IReadOnlyList<string> shown = list.Names;
        RearrangeFolderList(arrangement => arrangement.WithMoved(shown, fromIndex, toIndex));
    }

    /// <summary>
    /// Copies the page on screen — for a comic, the current page image, which is what "this image"
    /// means while one is open. The encode and the clipboard are both off the render thread.
    /// </summary>
    public void CopyCurrentImage() => BeginCopyCurrentImage();

    private void BeginCopyCurrentImage()
    {
        // The provider and index are snapshotted before the background encode, so a page turn
        // during the encode does not change which page is copied.
        var provider = _clipboardProvider;
        int pageIndex = _lastStatus.CurrentIndex;
        // A page provider with an open book takes priority; a plain raster with no provider falls
        // back to encoding the file on disk.
        if (provider is not null && _lastStatus.HasBook)
        {
            _ = CopyCurrentImageAsync(provider, pageIndex);
            return;
        }
        // The raster path copies the file itself rather than a rendered page.
        if (_lastStatus.IsRaster && _currentBookPath is { } path)
        {
            _ = CopyRasterImageAsync(path);
            return;
        }
        Notify("복사할 이미지가 없습니다.");
    }

    private async Task CopyRasterImageAsync(string path)
    {
        var result = await Task.Run(() => FaithfulImageClipboard.Encode(path)).ConfigureAwait(true);
        if (!result.IsSuccess) { Notify(result.Failure!); return; }
        CopyBytesAsPng(result.Bytes!);
    }

    private async Task CopyCurrentImageAsync(PageProvider provider, int pageIndex)
    {
        var encoded = await Task.Run(() => ClipboardPageEncoder.TryEncode(provider, pageIndex))
            .ConfigureAwait(true);
        // A null encode means the page has not decoded yet; nothing is put on the clipboard.
        if (encoded is { } bytes) { await CopyBytesAsPng(bytes).ConfigureAwait(true); return; }
        Notify("지금 쪽이 아직 준비되지 않아 복사할 수 없습니다.");
    }

    /// <summary>
    /// Puts encoded image bytes on the clipboard as a bitmap and reports the outcome.
    /// </summary>
    private async Task CopyBytesAsPng(byte[] bytes)
    {
        try
        {
            // The stream is not disposed here: the clipboard reads it lazily, so it is kept in
            // _clipboardImageStream until the next copy replaces it.
            var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
            using (var writer = new Windows.Storage.Streams.DataWriter(stream))
            {
                writer.WriteBytes(bytes);
                await writer.StoreAsync();
                await writer.FlushAsync();
                // Detaching keeps the stream open when the writer is disposed; without it,
                // disposing the writer would close the stream the clipboard still needs.
                writer.DetachStream();
            }

            // The writer leaves the position at the end, so the stream is rewound or the clipboard
            // would read zero bytes.
            stream.Seek(0);
            var package = new Windows.ApplicationModel.DataTransfer.DataPackage
                { RequestedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy };
            package.SetBitmap(Windows.Storage.Streams.RandomAccessStreamReference.CreateFromStream(stream));
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
            // The previous copy's stream is released only after the new package is set, so the
            // clipboard never points at a disposed stream.
            _clipboardImageStream?.Dispose();
            _clipboardImageStream = stream;
            // Flush hands the data to the system clipboard so it remains available after this app
            // exits.
            Windows.ApplicationModel.DataTransfer.Clipboard.Flush();
            Notify("현재 이미지를 클립보드에 복사했습니다.");
        }
        catch (Exception exception) when (exception is COMException or InvalidOperationException)
        {
            Notify($"현재 이미지를 복사하지 못했습니다: {exception.Message}");
        }
    }

    /// <summary>
    /// The book's own path, copied at each of the three scopes. Path-from-root has no item here:
    /// the viewer knows only the book, not the folder it sits in, so the field would only repeat
    /// the full path. HDIV_Viewer's four items assumed its file list held the whole tree.
    /// </summary>
    public void CopyBookFolderPath()
    {
        // With no book open the path commands do nothing, without a notice.
        if (_currentBookPath is not { } path) return;
        var folder = Path.GetDirectoryName(path);
        // A root such as C:\ has no parent, and GetDirectoryName returns null for it.
        if (string.IsNullOrEmpty(folder)) { Notify("이 경로에는 상위 폴더가 없습니다."); return; }
        Copy(folder, "폴더 경로를");
    }

    public void CopyBookFileName()
    {
        if (_currentBookPath is not { } path) return;
        // A trailing separator only ever comes from a folder path, and GetFileName of one is empty.
        var name = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        if (string.IsNullOrEmpty(name)) { Notify("이 경로에는 파일 이름이 없습니다."); return; }
        Copy(name, "파일 이름을");
    }

    public void CopyBookFullPath()
    {
        if (_currentBookPath is { } path) Copy(path, "전체 경로를");
    }

    // --- coordinates of a georeferenced image (context menu) ---------------

    /// <summary>Win32 POINT, for GetCursorPos and ScreenToClient.</summary>
    private struct CursorPoint
    {
        public int X;
        public int Y;
    }

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetCursorPos(out CursorPoint point);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool ScreenToClient(nint window, ref CursorPoint point);

    /// <summary>
    /// The coordinate under the pointer where the context menu opened, or why there is none. Null
    /// when the image carries no georeference, which hides the menu's coordinate section.
    /// </summary>
    public string? DescribeCoordinateLine(out bool isAnswer)
    {
        _menuGeoPoint = null;
        GeoReference geo = _currentGeo ?? GeoReference.None;
        ViewportCursorState cursor = LocateCursor(out double viewX, out double viewY);
        ViewportPlacement placement = ViewportPlacement.None;
        _loop?.Readout.TryRead(out placement);
        GeoPickResult result = ViewportGeoPick.Locate(in geo, cursor, in placement, viewX, viewY, out GeoPoint point);
        // Kept for the copy and map items, which act on the point the menu showed.
        if (result == GeoPickResult.Located) _menuGeoPoint = point;
        return ViewportCoordinateLine.Describe(in geo, result, in point, out isAnswer);
    }

    public void CopyGeoCoordinate()
    {
        if (_menuGeoPoint is { } point) Copy(GeoText.Coordinate(point), "좌표를");
    }

    public void OpenGeoInMap(GeoMapService service)
    {
        if (_menuGeoPoint is not { } point) return;
        // The map pin is named after the file shown; without one, after the coordinate itself.
        string label = Path.GetFileName(_displayedFile.Path ?? _currentBookPath) is { Length: > 0 } name
            ? name
            : GeoText.Coordinate(point);
        _ = OpenPageMapAsync(GeoText.MapUrl(service, point, label));
    }

    /// <summary>Where the mouse is over the swap panel, in its device-independent pixels.</summary>
    private ViewportCursorState LocateCursor(out double viewX, out double viewY)
    {
        viewX = 0;
        viewY = 0;
        if (SwapPanel.XamlRoot is not { } root || !GetCursorPos(out CursorPoint cursor)
            || !ScreenToClient(WindowNative.GetWindowHandle(this), ref cursor))
        {
            return ViewportCursorState.Unreadable;
        }

        var origin = SwapPanel.TransformToVisual(null).TransformPoint(new Windows.Foundation.Point(0, 0));
        return ViewportCursorPick.Locate(cursor.X, cursor.Y, root.RasterizationScale,
            origin.X, origin.Y, SwapPanel.ActualWidth, SwapPanel.ActualHeight, out viewX, out viewY);
    }

    private async Task OpenPageMapAsync(string url)
    {
        try
        {
            bool opened = await Windows.System.Launcher.LaunchUriAsync(new Uri(url));
            if (!opened)
            {
                Notify($"지도를 열지 못했습니다: {url}");
            }
        }
        catch (UriFormatException exception)
        {
            Notify($"지도 주소를 만들지 못했습니다: {exception.Message}");
        }
    }

    /// <summary>
    /// Reports the outcome in the page's own words — success names what landed, failure names what
    /// Windows refused — and keeps the text a successful path copy puts on the clipboard plain.
    /// </summary>
    private void Copy(string text, string subject)
    {
        if (PutOnClipboard(text, out string? failure)) Notify(subject + " 복사했습니다: " + text);
        else Notify(subject + " 복사하지 못했습니다: " + failure);
    }

    /// <summary>
    /// Puts plain text on the clipboard; a refusal from Windows comes back as the failure text
    /// instead of an exception.
    /// </summary>
    private static bool PutOnClipboard(string text, out string? failure)
    {
        var package = new Windows.ApplicationModel.DataTransfer.DataPackage
            { RequestedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy };
        package.SetText(text);
        try
        {
            // Clipboard.SetContent can throw a COMException when another process holds the
            // clipboard; that message becomes the failure text.
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
            failure = null;
            return true;
        }
        catch (COMException ex)
        {
            failure = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Asks before the window closes while the upscale owns work this process alone runs — the file
    /// in flight in this window, and over a book the queued pages. Closing mid-pass would leave
    /// orphaned jobs and half-written pages behind with no record of any of them.
    /// The reader decides: minimize and carry on, close anyway, or cancel. Cancelling cancels the
    /// Close (not the upscale), and the prompt asks again at the next attempt: the reader
    /// taking the risk varies, the work being in flight does not. Once the reader confirmed,
    /// or the prompt could not be shown, a later close proceeds unasked.
    /// </summary>
    private bool InterceptCloseForUpscale(AppWindowClosingEventArgs args)
    {
        // Once the reader chose "close anyway", or the dialog failed, every later close skips the
        // guard.
        if (_closeConfirmedDespiteUpscale) return false;
        // The job count and modal flag are snapshotted here and passed on, so the dialog text
        // describes the state at the moment of the attempt.
        int jobs = _backgroundUpscaleByPath.Count;
        bool modal = _upscaling is not null;
        if (!UpscaleCloseGuard.ShouldAsk(jobs, modal)) return false;

        // The close is cancelled before the dialog is shown; only the Secondary choice closes
        // again, by calling Close with the confirmation flag set.
        args.Cancel = true;
        // A second close attempt while the dialog is up stays cancelled without a second dialog.
        if (_askingBeforeClose) return true;
        _askingBeforeClose = true;
        _ = AskBeforeClosingAsync(jobs, modal);
        return true;
    }

    private async Task AskBeforeClosingAsync(int jobs, bool modal)
    {
        try
        {
            // With no XamlRoot nothing is shown and nothing is set, so the close stays cancelled
            // and the next attempt asks again.
            if (Content?.XamlRoot is not { } root) return;
            var dialog = new ContentDialog
            {
                XamlRoot = root,
                Title = "AI 업스케일이 진행 중입니다",
                Content = new TextBlock
                {
                    Text = UpscaleCloseGuard.Describe(jobs, modal),
                    TextWrapping = TextWrapping.Wrap,
                },
                PrimaryButtonText = "최소화하고 계속",
                SecondaryButtonText = "그래도 닫기",
                CloseButtonText = "취소",
                DefaultButton = ContentDialogButton.Primary,
            };
            var choice = await ModalDialog.ShowModalAsync(dialog).ConfigureAwait(true);
            DiagnosticLog.Write("close-guard-upscale", $"jobs={jobs} modal={modal} choice={choice}");
            if (choice == ContentDialogResult.Primary) Chrome.Minimize();
            else if (choice == ContentDialogResult.Secondary)
            {
                _closeConfirmedDespiteUpscale = true;
                Close();
            }
        }
        catch (Exception ex)
        {
            DiagnosticLog.Write("close-guard-failed", $"type={ex.GetType().Name} message={ex.Message}");
            // If the dialog cannot be shown the reader could never close the window, so a failure
            // switches the guard off for the next attempt.
            _closeConfirmedDespiteUpscale = true;
            Notify("업스케일 진행 확인 창을 띄우지 못했습니다. 다시 닫으면 그대로 종료합니다.");
        }
        finally { _askingBeforeClose = false; }
    }

    /// <summary>
    /// File › Open — the only place the native file picker is raised.
    /// </summary>
    public void OpenFile() => BeginPick();

    /// <summary>
    /// Previous/next file are deliberately not Ctrl+PageUp/Down: Ctrl+PageUp/Down stays page navigation.
    /// </summary>
    public void OpenPreviousFile() => BeginOpenSibling(forward: false);

    public void OpenNextFile() => BeginOpenSibling(forward: true);

    // --- IViewerCommands -------------------------------------------------
    //
    // Each command travels the same path the keyboard and the wheel use: a Post into the render
    // thread's lossy mailbox. None of them mutate shared state here, which is what keeps the
    // state owned by a single thread.

    public void GoToFirstPage() => Post(new RenderCommand(RenderCommandKind.First));

    // The upscale comparison owns the arrow keys and these buttons while it is open. The render
    // thread's book is closed for its whole duration, so forwarding the navigation here would step
    // through nothing and leave the toolbar populated from that empty book.
    public void GoToPreviousPage()
    {
        // The comparison consumes the key when it is open; only otherwise does the command reach
        // the render thread.
        if (!TryMoveUpscaleComparison(forward: false, "toolbar:previous-page"))
        Post(new RenderCommand(RenderCommandKind.Previous));
    }

    public void GoToNextPage()
    {
        if (!TryMoveUpscaleComparison(forward: true, "toolbar:next-page"))
        Post(new RenderCommand(RenderCommandKind.Next));
    }

    public void GoToLastPage() => Post(new RenderCommand(RenderCommandKind.Last));

    /// <remarks>
    /// <paramref name="pageNumber"/> is the reader's value — one-based, the value the spin box shows.
    /// Anything below one lands on the first page.
    /// </remarks>
    public void GoToPage(int pageNumber) =>
        Post(new RenderCommand(RenderCommandKind.GoToPage, Math.Max(0, pageNumber - 1)));

    public void SetViewMode(ViewModeKind mode, ReadingDirection direction)
    {
        // Mode and direction go as two separate commands, in this order, through the same mailbox.
        Post(new RenderCommand(RenderCommandKind.SetViewMode, (int)mode));
        Post(new RenderCommand(RenderCommandKind.SetReadingDirection, (int)direction));
        RequestViewPreferenceSave();
    }

    public void SetFitMode(FitMode fit)
    {
        // The notice flag is set before the post so the status line shows the zoom once the render
        // thread reports it.
        RequestZoomNotice();
        Post(new RenderCommand(RenderCommandKind.SetFitMode, (int)fit));
        RequestViewPreferenceSave();
    }

    public void ZoomIn() => PostZoom(ButtonZoomStep);

    /// <summary>
    /// 0.8 undoes a 1.25 step exactly (1.25 × 0.8 = 1); whether ButtonZoomStep is 1.25 is not shown
    /// here.
    /// </summary>
    public void ZoomOut() => PostZoom(0.8f);

    public void RotateClockwise() =>
        Post(new RenderCommand(RenderCommandKind.RotateBy, 90f));

    public void RotateCounterClockwise() =>
        Post(new RenderCommand(RenderCommandKind.RotateBy, -90f));

    public void RotateHalfTurn() => Post(new RenderCommand(RenderCommandKind.RotateBy, 180f));

    /// <summary>
    /// Forwards to the chrome — the border strip and the mismatch warning belong to it,
    /// so this stops at the seam.
    /// </summary>
    public void ToggleFullScreen() => Chrome.ToggleFullScreen();

    public void ToggleAlwaysOnTop() => Chrome.ToggleAlwaysOnTop();

    public void CloseBook()
    {
        Post(new RenderCommand(RenderCommandKind.CloseBook));
        // The local path is cleared right away, while the render thread closes the book later, so
        // copy commands stop at once.
        _currentBookPath = null;
        _displayedFile.Clear();
        _filter?.OpenBook((string?)null);
    }

    // --- filing slot --------------------------------------------------

    /// <summary>
    /// Files into slot 1 — the keyboard's command, and what a click on the slot button does.
    /// </summary>
    public void FileCurrentBook() => FileToSlot(1);

    /// <summary>
    /// Files the open book into slot <paramref name="slotNumber"/> — as a link where the volume
    /// allows one, otherwise as a copy — then steps to the next book, so that running it for every
    /// remaining page files the whole folder. The move in front of it is the one that can lose
    /// half a book, and that is never to a slot the reader merely hovered.
    /// </summary>
    public void FileToSlot(int slotNumber) =>
        BeginFileCurrentBook(SlotFolder(slotNumber));

    /// <summary>The folder set for slot <paramref name="slotNumber"/> (1–4), or null when none is.</summary>
    private string? SlotFolder(int slotNumber)
    {
        IReadOnlyList<FilingSlot> slots = _settings.Filing.Slots ?? [];
        return slotNumber >= 1 && slotNumber <= slots.Count && !string.IsNullOrWhiteSpace(slots[slotNumber - 1].Folder)
            ? slots[slotNumber - 1].Folder
            : null;
    }

    private void BeginFileCurrentBook(string? destinationFolder) => _ = FileCurrentBookAsync(destinationFolder);

    /// <summary>
    /// Hands the open book to the filer, which closes it and moves its file. An empty slot is one of
    /// the refusals the filer words itself.
    /// </summary>
    private async Task FileCurrentBookAsync(string? destinationFolder)
    {
        if (_currentBookPath is not { } path)
        {
            Notify("열린 책이 없습니다.");
            return;
        }

        var request = new XView.Core.Filing.FilingRequest
        {
            ArchivePath = path,
            OpenBookPath = path,
            DestinationFolder = destinationFolder ?? string.Empty,
            Collision = _pending.Collision,
            Verification = _pending.Verification,
        };
        XView.Core.Filing.FilingResult result;
        try
        {
            result = await _filer.FileAwayAsync(request, TakeOpenBook(),
                new Progress<XView.Core.Filing.FilingProgress>(ReportFilingProgress), _closing.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        string message = FilingText.Describe(in result);
        if (!result.IsFiled)
        {
            // The book was let go before the move failed; it is opened again where it still is.
            if (result.BookWasClosed) BeginOpen(path, OpenOrigin.Internal, reportOpening: false);
            Notify(message);
            return;
        }

        ForgetFiledBook(path);
        await SaveUndoLogAsync().ConfigureAwait(true);
        if (_pending.AutoAdvanceAfterFiling)
        {
            await AdvanceAfterFilingAsync(path, message, restoreFilter: true, rememberAsLast: false).ConfigureAwait(true);
            return;
        }

        // Not moving on: the book is gone from here, so the view closes.
        CloseBook();
        InvalidateNeighbors();
        Notify(message);
    }

    private void ReportFilingProgress(XView.Core.Filing.FilingProgress progress) =>
        ViewModel.Report(FilingText.Describe(in progress));

    /// <summary>
    /// After the open book left its folder (filed or deleted): opens the book paging would have
    /// opened next, or closes the view when none is left, then posts the message.
    /// </summary>
    /// <param name="restoreFilter">The image filter goes back to the global setting when no book
    /// follows; a caller that already reset it passes false.</param>
    /// <param name="rememberAsLast">The book that follows is recorded as the last book at once, so
    /// a restart before it finishes opening does not look for the removed one.</param>
    private async Task AdvanceAfterFilingAsync(string removed, string message, bool restoreFilter, bool rememberAsLast)
    {
        // The sibling is read from the listing taken before the removal, which still places it.
        string? next = await SiblingAfterRemovalPathAsync(removed, usePreviousAtEnd: true).ConfigureAwait(true);
        InvalidateNeighbors();
        if (next is not null)
        {
            if (rememberAsLast) RememberBook(next);
            BeginOpen(next, OpenOrigin.Internal, reportOpening: false);
        }
        else
        {
            CloseBook();
            ViewerHost.ClearFolderPosition();
            if (restoreFilter) _filter?.OpenBook((string?)null);
        }

        Toast.Post(message);
    }

    /// <summary>
    /// Drops a book that is no longer where it was from the reading history, so neither the recent
    /// list nor a restored session opens a missing file.
    /// </summary>
    private void ForgetFiledBook(string path)
    {
        ReadingHistory history = _settings.History;
        _settings = _settings with
        {
            History = history with
            {
                LastBookPath = string.Equals(history.LastBookPath, path, StringComparison.OrdinalIgnoreCase)
                    ? null
                    : history.LastBookPath,
                RecentBooks = history.RecentBooks
                    .Where(book => !string.Equals(book.Path, path, StringComparison.OrdinalIgnoreCase))
                    .ToArray(),
            },
        };
        _shellState.RecentBooks = _settings.History.RecentBooks;
        RequestSave();
    }

    /// <summary>Lets go of the frame kept on screen while a book was being replaced.</summary>
    private void DropHeldFrame() => Post(new RenderCommand(RenderCommandKind.DropHeldFrame));

    /// <summary>
    /// The open book as something to dispose: disposing it makes the render loop release the book
    /// and its file. Null before the render loop exists.
    /// </summary>
    private IAsyncDisposable? TakeOpenBook() => _loop is null ? null : new RenderLoopBookHandle(_loop);

    // --- recent files -------------------------------------------------

    public void OpenRecent(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        // A recent entry can be in another folder, so the neighbour cache is dropped before the
        // open.
        InvalidateNeighbors();
        BeginOpen(path, OpenOrigin.Internal, quietWhenMissing: true);
    }

    public void ClearRecentFiles()
    {
        _settings = _settings with { History = new ReadingHistory() };
        _shellState.RecentBooks = _settings.History.RecentBooks;
        RequestSave();
    }

    public void ExitApplication() => Close();

    public void ShowGoToPage() => _ = ShowGoToPageAsync();

    public void ShowSettings() => _ = ShowSettingsAsync();

    public void ShowImageQuality()
    {
        if (QualityPanel.IsOpen) { QualityPanel.Close(); return; }
        // Book-specific preferences win over the global settings, and an empty default is used
        // when neither exists.
        var effective = _bookImagePreferences ?? _settings.Image ?? new XView.App.Settings.ImagePreferences();
        QualityPanel.Open(effective);
        // The writing slice only rewrites the archive ReaderLoader replays — an ordinary raster book
        // has no CBZ/ZIP replay at all, so the control says that instead of promising something a
        // live book (no pending reload) would silently not honour.
        bool canSave = XView.App.Settings.ArchiveImagePreferences.Supports(_currentBookPath);
        QualityPanel.ConfigureFileSave(canSave,
            canSave
                ? "CBZ/ZIP 안에 저장되어 파일을 다른 컴퓨터로 옮겨도 유지됩니다."
                : "CBZ/ZIP 파일에서만 파일 자체에 저장할 수 있습니다.");
    }

    public void ShowShortcutHelp() => HelpOverlay.Toggle(CurrentWheelTarget);

    public void ShowChangeLog() => _ = ShowChangeLogAsync();

    public void SaveDiagnosticLogs() => _ = SaveDiagnosticLogsAsync();

    public void ShowAbout() => _ = ShowAboutAsync();

    public void ClearRasterCache() => _ = ClearRasterCacheAsync();

    public void ToggleToolBar() => _shellState.IsToolBarVisible = !_shellState.IsToolBarVisible;

    public void ToggleStatusBar() => _shellState.IsStatusBarVisible = !_shellState.IsStatusBarVisible;

    private void PostZoom(float factor)
    {
        RequestZoomNotice();
        // The zoom anchors at the panel centre, so a toolbar zoom keeps the middle of the view
        // fixed.
        Post(new RenderCommand(RenderCommandKind.ZoomBy, factor,
            (float)SwapPanel.ActualWidth * 0.5f, (float)SwapPanel.ActualHeight * 0.5f));
    }

    /// <summary>
    /// Asks for a page number and goes there.
    /// </summary>
    private async Task ShowGoToPageAsync()
    {
        if (!_lastStatus.HasBook) return;
        if (Content?.XamlRoot is not { } root) return;
        // The box is one-based and clamped to the page count; the dialog value goes through
        // GoToPage, which subtracts one.
        var box = new NumberBox
        {
            Minimum = 1,
            Maximum = _lastStatus.PageCount,
            Value = _lastStatus.CurrentIndex + 1,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
        };
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = "페이지로 이동",
            Content = box,
            PrimaryButtonText = "이동",
            CloseButtonText = "취소",
            DefaultButton = ContentDialogButton.Primary,
        };
        if (await ModalDialog.ShowModalAsync(dialog) == ContentDialogResult.Primary
            && double.IsFinite(box.Value))
        {
            GoToPage((int)box.Value);
        }
    }

    private async Task ClearRasterCacheAsync()
    {
        if (Content?.XamlRoot is not { } root) return;
        long used = await Task.Run(_bakery.UsedBytes).ConfigureAwait(true);
        // A zero or negative size skips the dialog entirely.
        if (used <= 0) { Notify("구워 둔 캐시가 없습니다."); return; }
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = "구워 둔 캐시 지우기",
            // The cost is the warning: a 30 s-a-page backlog is not something a reader may start
            // by accident, and the size says how much waits.
            Content = ByteText.Describe(used) + " 를 지웁니다.\n지운 그림은 다음에 열 때 다시 구워야 하며, 한 장에 30초쯤 걸립니다.",
            PrimaryButtonText = "지우기",
            CloseButtonText = "취소",
            DefaultButton = ContentDialogButton.Close,
        };
        if (await ModalDialog.ShowModalAsync(dialog) != ContentDialogResult.Primary) return;
        var swept = await Task.Run(_bakery.ClearCache).ConfigureAwait(true);
        // An incomplete sweep means some entries were in use and were kept; the notice says they
        // are deleted after the window closes.
        Notify(swept.IsComplete
            ? $"캐시 {swept.Removed}개, {ByteText.Describe(swept.BytesFreed)} 를 지웠습니다."
            : $"{swept.Removed}/{swept.Chosen}개를 지웠습니다. 지금 열려 있는 그림의 캐시는 창을 닫은 뒤에 지워집니다.");
    }

    private async Task ShowAboutAsync()
    {
        if (Content?.XamlRoot is not { } root) return;
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = "xview 정보",
            // The stamp is the same two lines a bug report carries, so a reader reads off the version
            // without going through the file a support request names.
            Content = BuildStamp.Line + "\n"
                + $".NET {Environment.Version}\n\n"
                + "Windows 전용 만화책·거대 이미지 뷰어.\n"
                + "단축키 도움말: " + KeyMap.Describe(InputCommand.ShowShortcutHelp),
            CloseButtonText = "닫기",
        };
        await ModalDialog.ShowModalAsync(dialog);
    }

    private async Task ShowChangeLogAsync()
    {
        if (Content?.XamlRoot is not { } root) return;
        await ChangeLogDialog.ShowChangeLogAsync(root, BuildStamp.Line, EmbeddedChangeLog.Entries);
    }

    private async Task SaveDiagnosticLogsAsync()
    {
        try
        {
            var destination = await DiagnosticSavePrompt.PickAsync(WindowNative.GetWindowHandle(this));
            if (destination is null) return;
            int count = await DiagnosticBundleExporter.ExportAsync(destination, _closing.Token).ConfigureAwait(true);
            Notify($"진단 로그 {count}개를 저장했습니다: {destination.Path}");
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            Notify("진단 로그를 저장하지 못했습니다: " + ex.Message);
        }
    }

    /// <summary>
    /// Confirmation is required when the save changed to the in-place mode (see
    /// <see cref="TranslateSaveModeChange"/>). Returns true when the new mode should be honoured.
    /// </summary>
    private static async Task<bool> ConfirmTranslateOverwriteAsync(XamlRoot root)
    {
        var confirm = new ContentDialog
        {
            XamlRoot = root,
            Title = "번역 결과로 원본을 덮어쓸까요?",
            Content = new TextBlock
            {
                Text = TranslateSaveModeChange.ConfirmBody,
                TextWrapping = TextWrapping.Wrap,
            },
            PrimaryButtonText = "덮어쓰기로",
            CloseButtonText = "새 파일로 두기",
            DefaultButton = ContentDialogButton.Close,
        };
        return await ModalDialog.ShowModalAsync(confirm).ConfigureAwait(true) == ContentDialogResult.Primary;
    }

    private async Task ShowSettingsAsync()
    {
        if (Content?.XamlRoot is not { } root) return;
        var outcome = await SettingsDialog.EditAsync(root, WindowNative.GetWindowHandle(this),
            _settings, _pending, UpscaleDirectoriesInUse(), TranslateCredentialStore.Read());
        if (outcome is null) return;

        // Switching to overwriting the original file is the destructive action, so re-ask here rather
        // than trusting the disclosure under the radio.
        if (TranslateSaveModeChange.NeedsConfirmation(_settings.Translate.SaveMode, outcome.Settings.Translate.SaveMode)
            && !await ConfirmTranslateOverwriteAsync(root).ConfigureAwait(true))
        {
            outcome = outcome with
            {
                Settings = outcome.Settings with
                {
                    Translate = outcome.Settings.Translate with
                    {
                        SaveMode = TranslateSaveMode.NewFile,
                    },
                },
            };
            Notify("AI 번역 저장 방식을 '새 파일' 로 두었습니다. 원본은 덮어쓰지 않습니다.");
        }

        // A changed key is stored in Credential Manager; a failure is reported, and the settings
        // are applied either way.
        if (outcome.TranslateApiKey is { } apiKey
            && !string.Equals(apiKey, TranslateCredentialStore.Read(), StringComparison.Ordinal)
            && !TranslateCredentialStore.Save(apiKey, out string? why))
            Notify("AI 번역 API 키를 안전하게 저장하지 못했습니다: " + why);

        // The settings are applied even when the key save failed.
        ApplySettings(outcome);
        Toast.Post("설정을 저장했습니다.");
    }

    // --- compare with a dropped file ----------------------------------------

    /// <summary>
    /// Compare targets exist only while a committed book is on screen and no upscale comparison
    /// is open.
    /// </summary>
    private bool CanCompareWithDropped => _clipboardProvider is not null && _lastStatus.HasBook
        && _upscaleComparison is null;

    /// <summary>
    /// True while a dropped-file comparison is showing.
    /// </summary>
    private bool IsDropComparisonOpen => _dropComparison is not null;

    /// <summary>
    /// Compares the page on screen with a dropped file.
    /// </summary>
    private void BeginCompareWithDropped(IReadOnlyList<string> paths)
    {
        if (paths.Count == 0) return;
        // One file is the whole contract. Anything else is noise from a multi-select, so it is
        // reported rather than silently absorbed.
        if (paths.Count > 1) Notify(
            $"비교는 한 번에 한 파일입니다. {Path.GetFileName(paths[0])} 만 씁니다({paths.Count - 1}개는 뺐습니다).");
        // Only the first path is used; the wrapper turns any exception the compare throws into a
        // notice rather than an unobserved task fault.
        _ = ObserveCompareAsync(CompareWithDroppedAsync(paths[0]));
    }

    private async Task ObserveCompareAsync(Task operation)
    {
        // ConfigureAwait(true) keeps the catch on the UI thread, where Notify must run.
        try { await operation.ConfigureAwait(true); }
        catch (Exception ex)
        {
            // Report instead of dying inside the event: the compare split belongs to the reader,
            // and a thrown exception here would tear it down for no reason.
            DiagnosticLog.Write("drop-compare-failed", "type=" + ex.GetType().Name + " message=" + ex.Message);
            Notify("비교 화면을 열지 못했습니다: " + ex.Message);
        }
    }

    private async Task CompareWithDroppedAsync(string droppedPath)
    {
        // The current side is encoded off the render thread and handed over as a file: the
        // image decode is not worth blocking the window on.
        var provider = _clipboardProvider;
        // Checked again here even though CanCompareWithDropped guards the drop: the book may have
        // closed between the drop and this continuation.
        if (provider is null || !_lastStatus.HasBook)
        {
            Notify("견줄 쪽이 화면에 없습니다. 책을 먼저 여십시오.");
            return;
        }
        // The two comparisons share the split surface and labels, so a dropped-file compare never
        // opens over a pending upscale decision.
        if (_upscaleComparison is not null)
        {
            Notify("AI 업스케일 비교가 열려 있습니다. 그 결정을 먼저 끝내 주십시오.");
            return;
        }
        // The page index and name are read once before any await; the reader may turn the page
        // while the encode runs, and the compare must stay on the page that was on screen at the
        // drop.
        int pageIndex = _lastStatus.CurrentIndex;
        string currentName = provider.PageName(pageIndex);
        string root = UpscalePaths.ResolveRoot(_settings.Upscale.WorkRoot);

        if (!UpscalePaths.TryCreateWorkDirectory(root, out string workDirectory, out string? failure))
        {
            Notify(failure ?? "비교용 작업 폴더를 만들 수 없습니다.");
            return;
        }

        bool kept = false;
        try
        {
            // The closing token lets a window close abandon the encode; the
            // OperationCanceledException is swallowed below and the finally still deletes the
            // directory.
            byte[]? encoded = await Task.Run(() => ClipboardPageEncoder.TryEncode(provider, pageIndex),
                _closing.Token).ConfigureAwait(true);
            if (encoded is null)
            {
                Notify("지금 쪽이 아직 준비되지 않아 견줄 수 없습니다.");
                return;
            }
            string currentPath = Path.Combine(workDirectory, "current.png");
            await File.WriteAllBytesAsync(currentPath, encoded, _closing.Token).ConfigureAwait(true);

            ComparePartner partner = await Task.Run(
                () => ComparePartnerExtractor.Extract(droppedPath, currentName, workDirectory), _closing.Token)
                .ConfigureAwait(true);
            DiagnosticLog.Write("drop-compare-partner",
                $"dropped={Path.GetFileName(droppedPath)} current={currentName} kind={partner.MatchKind} "
                + $"name={partner.Name} failure={partner.Failure}");
            if (!partner.IsSuccess) { Notify(partner.Failure!); return; }

            // Same presentation as UpscaleComparePlan.Begin: fit, half split, a clean surface.
            HideUpscaleComparisonOverlay();
            // Half split and a reset zoom mirror the upscale comparison, so both compare views
            // open the same way.
            _upscaleSplitRatio = 0.5;
            ResetUpscaleZoom();
            ShowComparisonDecisionPanel(upscale: false);

            // The generation ties this load to this request, so a slower earlier load cannot paint
            // over a newer comparison.
            int surfaceGeneration = BeginComparisonLoad();
            var surfaces = await LoadComparisonSurfaceAsync(currentPath, partner.Path, surfaceGeneration)
                .ConfigureAwait(true);
            // A null result means this load was overtaken by a newer one (the generation no longer
            // matches) or failed; the labels are left alone and the finally block deletes the
            // directory.
            if (surfaces is not { } surface) return;

            UpscaleOriginalLabel.Text = $"지금 쪽 {surface.LeftWidth}×{surface.LeftHeight}";
            UpscaleResultLabel.Text = $"{partner.Name} {surface.RightWidth}×{surface.RightHeight}";
            DropCompareSummary.Text = $"{Path.GetFileName(droppedPath)} → {partner.Name}"
                + $" ({Describe(partner)})";

            // The session is recorded only after both surfaces loaded; an earlier return leaves
            // _dropComparison null, so ClearDropComparison has nothing to remove.
            _dropComparison = new DropComparison(workDirectory, droppedPath, currentName, partner);
            // Work directory shielding: CleanupObsoleteWorkDirectories must not take
            // the directory away while the compare split is still reading from it.
            _upscaleWorkDirectoriesInUse.Add(workDirectory);
            kept = true;
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or COMException)
        {
            // COMException too, as in the upscale comparison: the split's image loaders can raise
            // one from a decode.
            HideUpscaleComparisonOverlay();
            Notify("비교 화면을 만들지 못했습니다: " + ex.Message);
        }
        finally
        {
            // Kept is set only once the comparison owns the directory; every early return,
            // cancellation or caught failure before that deletes the work directory here, so a
            // failed compare leaves nothing on disk.
            if (!kept) UpscalePaths.TryDeleteWorkDirectory(workDirectory, root);
        }
    }

    private static string Describe(ComparePartner partner) =>
        new ComparePartnerMatch(partner.MatchKind, 0, partner.Name).Describe();

    /// <summary>
    /// The work directory goes when the compare does, so a comparison leaves nothing on disk.
    /// </summary>
    private void ClearDropComparison()
    {
        if (_dropComparison is not { } session) return;
        _dropComparison = null;
        _upscaleWorkDirectoriesInUse.Remove(session.WorkDirectory);
        string root = UpscalePaths.ResolveRoot(_settings.Upscale.WorkRoot);
        // The delete runs off the UI thread with no token, so it still happens while the window is
        // closing; the directory is removed from the in-use set first so cleanup no longer shields
        // it.
        _ = Task.Run(() => UpscalePaths.TryDeleteWorkDirectory(session.WorkDirectory, root), CancellationToken.None);
    }

    private void CloseDropComparison()
    {
        // Hiding the overlay is the only step here; the session itself is cleared through
        // ClearDropComparison.
        if (_dropComparison is null) return;
        HideUpscaleComparisonOverlay();
    }

    private void OnCloseDropComparisonClick(object sender, RoutedEventArgs e) => CloseDropComparison();
}
