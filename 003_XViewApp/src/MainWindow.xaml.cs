/*
 * Opens books on the UI thread and adopts the results, bakes a higher-quality raster in the
 * background, removes pages from ZIP/CBZ archives, and shows short zoom and edge notices. An open
 * goes BeginOpen → AdoptAsync. AdoptAsync drops results whose request id is no longer current.
 * Otherwise it applies image state and hands a raster or a page provider to the render loop.
 * Raster books then start BeginBake, which swaps the baked reader in when it is ready.
 * _currentBookPath, _lastStatus, _settings.History and _baking are shared by these paths, and
 * every UI-facing step resumes on, or posts to, the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;
using Windows.Storage.Streams;
using WinRT.Interop;
using XView.Abstractions;
using XView.App.Archives;
using XView.App.Chrome;
using XView.App.Composition;
using XView.App.Compare;
using XView.App.Controls;
using XView.App.Diagnostics;
using XView.App.Dialogs;
using XView.App.Input;
using XView.App.Menu;
using XView.App.Overlays;
using XView.App.Rendering;
using XView.App.Settings;
using XView.App.Startup;
using XView.App.Threading;
using XView.App.Upscale;
using XView.Core.Duplicates;
using XView.Core.Filing;
using XView.Core.Geo;
using XView.Core.Library;
using XView.Core.Pipeline;
using XView.Core.Raster;
using XView.Core.Sources;
using XView.Render.Backend.Win2D;
using XView.Render.Filters;
using XView.Render.Layout;
using XView.Render.Viewport;

namespace XView.App;

/// <summary>
/// The host window.
/// </summary>
public sealed partial class MainWindow : Window, IViewerCommands, IShellCommands, IFilingSlotCommands, IFolderListCommands
{
    private const string UpdateFeedAddress = "https://updates.example/xview/";
    private static readonly TimeSpan UpdateCheckDelay = TimeSpan.FromSeconds(5);
    /// <summary>
    /// One static client serves every window; each request may run up to ten minutes, and gzip and
    /// Brotli responses are decompressed automatically.
    /// </summary>
    private static readonly HttpClient UpscaleHttp = new(new SocketsHttpHandler
    {
        AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Brotli
    })
    {
        Timeout = TimeSpan.FromMinutes(10)
    };

    private readonly AppServices _services;
    private readonly RasterBakeService _bakery;
    private readonly BookOpener _opener;
    /// <summary>
    /// Source of the bake now running, or null. BeginBake replaces it. CancelBake or the bake's own
    /// finally clears it.
    /// </summary>
    private CancellationTokenSource? _baking;
    /// <summary>
    /// Counts AdoptAsync calls between their start and their finally block; PublishViewerStatus
    /// runs after each change.
    /// </summary>
    private int _openInFlight;
    /// <summary>
    /// True while an open started with reportOpening false is pending; a cancelled open resets it
    /// to false.
    /// </summary>
    private bool _suppressOpenProgressUntilContent;
    private bool _hasPreviousFile;
    private bool _hasNextFile;
    private readonly UiDispatcher _dispatcher;
    private readonly FullScreenCursorAutoHide _cursorAutoHide;
    private readonly string? _startupPath;
    private readonly string[] _startupPaths;
    private Win2DRenderBackend? _backend;
    private RenderLoop? _loop;
    private FilterPolicy? _filter;
    private bool _shuttingDown;
    private int _openedMarked;
    private int _scheduledMarked;
    private int _neighborsMarked;
    private int _folderListMarked;
    private string? _currentBookPath;
    private BookNeighborhood _folderList = BookNeighborhood.Empty;
    private FolderPagePaths? _folderPagePaths;
    /// <summary>
    /// The book title — set only for a folder-page book.
    /// </summary>
    private string? _folderPageTitle;
    private ReadingDirection _direction;
    /// <summary>
    /// Page provider of the current book, or null for a raster book. RemoveCurrentPageAsync uses it
    /// to turn the shown page index into an archive entry name.
    /// </summary>
    private PageProvider? _clipboardProvider;
    private FadeAway? _edgeNotice;
    private static readonly TimeSpan EdgeNoticeHold = TimeSpan.FromMilliseconds(1200);
    private static readonly TimeSpan EdgeNoticeFade = TimeSpan.FromMilliseconds(600);
    private bool _zoomNoticeRequested;
    private InMemoryRandomAccessStream? _clipboardImageStream;
    private bool _closeConfirmedDespiteUpscale;
    private bool _askingBeforeClose;
    private static readonly GridLength NoTitleBarRow = new GridLength(0);
    private CancellationTokenSource _duplicates;
    private DuplicateScanResult _duplicateResult;
    private string _duplicateScanDirectory;
    private ArchiveFiler _filer;
    private GeoReference? _currentGeo;
    private GeoPoint? _menuGeoPoint;
    private ImagePreferences? _bookImagePreferences;
    private int? _reopenPageAfterImageSave;
    private bool _savingImagePreferences;

    /// <summary>
    /// How close (px) to either image edge the pointer must be for the quality launcher to appear.
    /// </summary>
    internal const double QualityLauncherProximity = 72;
    internal static readonly TimeSpan QualityLauncherHideDelay = TimeSpan.FromMilliseconds(900);

    private Point _pointerAnchor;
    private bool _panning;
    private EscapeHoldWatch _escapeHold;
    private static readonly TimeSpan OpenProgressTick = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// Static, so one gate is shared by all windows.
    /// </summary>
    private static readonly SlowOpenGate OpenProgressGate = new();
    private Microsoft.UI.Xaml.DispatcherTimer _openProgressTimer;
    private long _openProgressStartedAt;
    private bool _openProgressWaiting;
    /// <summary>
    /// Like UpscaleHttp, but each request is limited to five minutes.
    /// </summary>
    private static readonly System.Net.Http.HttpClient TranslateHttp = new(new SocketsHttpHandler { AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Brotli }) { Timeout = System.TimeSpan.FromMinutes(5) };
    private bool _translateQueueRunning;
    private CancellationTokenSource? _recompressing;
    private bool _recompressQueueRunning;
    private Task<XViewReportApi>? _reportApiTask;
    private bool _crashFeedbackOffered;
    private bool _undoLogRestored;
    private const float ButtonZoomStep = 1.25f;
    private DropComparison _dropComparison;
    private bool _movingUpscaleDivider;
    private bool _panningUpscaleZoom;
    private Point _upscalePanOrigin;
    private int _upscaleComparisonLoadVersion;
    private double _upscaleFittedWidth;
    private double _upscaleFittedHeight;
    private uint _upscaleOriginalPixelWidth;
    private uint _upscaleOriginalPixelHeight;
    private CancellationTokenSource? _upscaling;
    private UpscaleComparison? _upscaleComparison;
    private UpscaleDialogChoice _lastUpscaleChoice;
    private bool _syncingUpscaleResultSelector;
    private bool _deletingUpscaleResult;
    private bool _backgroundUpscaleRunning;
    private long _nextBatchJobId;

    // ── batch jobs (progress strip) ──
    private CancellationTokenSource? _batch;
    private int _batchTotal;
    private int _batchDone;

    private readonly SettingsStore _store;
    private readonly SettingsSaveScheduler _saves;
    private readonly RestoredBoundsTracker _bounds;
    private readonly AppWindowPlacementHost _placement;
    private readonly DisplayLayoutSource _displays;
    private readonly PendingSettings _pending;
    private readonly bool _previousSessionEndedCleanly;
    private AppSettings _settings;

    private UIElement? _statusBarElement;

    private UIElement? _toolBarElement;

    private string _deferredNeighborPath;
    private Task<BookOpenResult>? _startupOpen;

    private long _startupOpenRequestId;

    /// <summary>
    /// The null check runs on the caller's thread, so a bad argument throws there rather than
    /// inside the posted work. Once posted, shutdown makes the call do nothing. An empty list still
    /// brings the window forward.
    /// </summary>
    internal void PostActivation(IReadOnlyList<string> paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        _dispatcher.Post(() =>
        {
            if (_shuttingDown)
            {
                return;
            }

            BringToFront();
            if (paths.Count == 0)
            {
                return;
            }

            OpenPathBatch(paths, OpenOrigin.FileAssociation);
        });
    }

    /// <summary>
    /// The window is restored first, then it claims the foreground through its native handle.
    /// </summary>
    private void BringToFront()
    {
        Chrome.RestoreIfMinimized();
        ForegroundHandoff.Claim(WindowNative.GetWindowHandle(this));
    }

    void IShellCommands.UpscaleCurrentPage()
    {
        ObserveShowUpscaleAsync(ShowUpscaleAsync(UpscaleTarget.CurrentImage));
    }

    /// <summary>
    /// Both conditions are needed: the book must be a rewritable archive, and a page must be on
    /// screen to pick the entry.
    /// </summary>
    bool IShellCommands.CanRemoveCurrentPage =>
        ArchivePageRemoval.CanRemoveFrom(_currentBookPath) && _lastStatus.HasContent;

    void IShellCommands.RemoveCurrentPage()
    {
        ObserveShowUpscaleAsync(RemoveCurrentPageAsync());
    }

    /// <summary>
    /// Checks run in order: a removable book, a ready provider, a known entry name, and the user's
    /// consent. Then the render loop gives up the book, the archive is rewritten off the UI thread,
    /// and the same path is reopened whether or not the rewrite succeeded.
    /// </summary>
    private async Task RemoveCurrentPageAsync()
    {
        // Copied into a local so the awaits below keep working on the book that was current when
        // the command began.
        string? bookPath = _currentBookPath;
        if (bookPath == null || !ArchivePageRemoval.CanRemoveFrom(bookPath))
        {
            Notify("쪽 빼기는 ZIP/CBZ 책에서만 됩니다. RAR 은 다시 쓸 수 없어 지원하지 않습니다.");
            return;
        }

        PageProvider? provider = _clipboardProvider;
        if (provider is null)
        {
            Notify("현재 쪽이 아직 준비되지 않아 뺄 수 없습니다.");
            return;
        }

        int pageIndex = _lastStatus.CurrentIndex;
        // An empty name means the index maps to no entry, so nothing is removed.
        string entryName = provider.PageName(pageIndex);
        if (entryName.Length == 0)
        {
            Notify("현재 쪽이 책 안에서 어느 항목인지 알 수 없어 뺄 수 없습니다.");
            return;
        }

        if (!await ConfirmRemovePageAsync(entryName, pageIndex).ConfigureAwait(true))
        {
            return;
        }

        // The handle is disposed when this block ends, and that disposal is awaited before the
        // rewrite starts.
        if (_loop != null)
        {
            await using var release = new RenderLoopBookHandle(_loop);
        }

        // If _closing is cancelled before the work starts, this await throws
        // OperationCanceledException and nothing is rewritten.
        ArchivePageRemovalResult removal = await Task.Run(
            () => ArchivePageRemoval.Apply(bookPath, entryName), _closing.Token).ConfigureAwait(true);
        DiagnosticLog.Write("archive-page-removed",
            $"book={Path.GetFileName(bookPath)} entry={entryName} error={removal.Error} detail={removal.Detail}");
        if (!removal.IsSuccess)
        {
            Notify("쪽을 빼지 못했습니다: " + removal.Detail);
            // The loop released the book above, so it is reopened even on failure; passing false
            // keeps the open quiet.
            BeginOpen(bookPath, OpenOrigin.Internal, false);
            return;
        }

        // The file was rewritten, so neighbor state is reset before the reopen.
        InvalidateNeighbors();
        BeginOpen(bookPath, OpenOrigin.Internal, false);
        Notify("'" + entryName + "' 을 책에서 뺐습니다. 원본 백업: " + Path.GetFileName(removal.BackupPath));
    }

    /// <summary>
    /// Returns false without asking when the window has no XamlRoot yet. The page is shown 1-based,
    /// so index 0 reads as 1. Close is the default button, so Enter cancels.
    /// </summary>
    private async Task<bool> ConfirmRemovePageAsync(string entryName, int pageIndex)
    {
        XamlRoot? xamlRoot = Content?.XamlRoot;
        if (xamlRoot is null)
        {
            return false;
        }

        var dialog = new ContentDialog
        {
            XamlRoot = xamlRoot,
            Title = "이 쪽을 책에서 뺄까요?",
            Content = new TextBlock
            {
                Text = $"{pageIndex + 1}번째 쪽 '{entryName}' 을 책에서 뺍니다. "
                    + "책 파일이 다시 만들어지고, 뺀 쪽은 그 안에 남지 않습니다. 원본 책은 '.before-page-remove' 이름으로 옆에 남으므로 되돌리려면 그 파일을 쓰십시오.",
                TextWrapping = TextWrapping.Wrap
            },
            PrimaryButtonText = "빼기",
            CloseButtonText = "취소",
            DefaultButton = ContentDialogButton.Close
        };
        return await ModalDialog.ShowModalAsync(dialog).ConfigureAwait(true) == ContentDialogResult.Primary;
    }

    /// <summary>
    /// Any running bake is cancelled before a new source is installed. BakeAndSwapAsync takes
    /// ownership of that source and disposes it.
    /// </summary>
    private void BeginBake(string path, RasterView view)
    {
        CancelBake();
        var baking = new CancellationTokenSource();
        _baking = baking;
        _ = BakeAndSwapAsync(path, view, baking);
    }

    private void CancelBake()
    {
        // Exchange makes sure only one caller cancels a given source, even when the bake's own
        // cleanup runs at the same time.
        // A bake that has just finished may already have disposed its source; nothing is left
        // to cancel then.
        try
        {
            Interlocked.Exchange(ref _baking, null)?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Bakes a file for the path, opens it as a raster reader and swaps it into the view's reader.
    /// Every await uses ConfigureAwait(false), so each notice is posted to the dispatcher. Failures
    /// after the bake stop silently.
    /// </summary>
    private async Task BakeAndSwapAsync(string path, RasterView view, CancellationTokenSource baking)
    {
        CancellationToken ct = baking.Token;
        try
        {
            var progress = new BakeNotice(this);
            string? baked = await _bakery.TryBakeAsync(path, progress, ct).ConfigureAwait(false);
            // Checked again after the bake, because a result that arrives after cancellation must
            // not replace the reader.
            if (ct.IsCancellationRequested)
            {
                return;
            }

            if (baked == null)
            {
                // Failure is reported only if the bake had begun reporting progress. A bake that
                // never started stays silent.
                if (progress.Started)
                {
                    // The awaits above resume off the UI thread, and the toast may only be touched
                    // on it, so the notice goes through the dispatcher as BakeNotice's do.
                    _dispatcher.Post(() => Notify("고화질 준비에 실패했습니다. 확대 화질은 지금 그대로입니다."));
                }
                return;
            }

            RasterOpenResult opened = await Task.Run(
                () => RasterReaderFactory.Open(baked, _services.Decoders), ct).ConfigureAwait(false);
            if (!opened.IsSuccess || opened.Reader is null)
            {
                return;
            }

            // False from SwapAsync means the view kept its reader. In that case no notice is shown
            // and no sweep runs.
            if (!await view.Reader.SwapAsync(opened.Reader).ConfigureAwait(false))
            {
                return;
            }

            _dispatcher.Post(() => Notify("고화질 준비 완료 — 이제 확대하면 원본 화질로 보입니다."));
            // The sweep runs only after a successful swap, and CancellationToken.None keeps it
            // from being skipped by cancellation.
            await Task.Run(() => _bakery.Sweep(), CancellationToken.None).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // The field is cleared only if it still holds this bake's source, so a newer bake
            // started by BeginBake stays cancellable. Disposal always happens.
            Interlocked.CompareExchange(ref _baking, null, baking);
            baking.Dispose();
        }
    }

    private void BeginPick()
    {
        _ = PickAndOpenAsync();
    }

    /// <summary>
    /// A null result from the picker opens nothing. Only picker failures of the three listed kinds
    /// become a notice.
    /// </summary>
    private async Task PickAndOpenAsync()
    {
        try
        {
            string? picked = await FilePrompt.PickBookAsync(WindowNative.GetWindowHandle(this));
            if (picked != null)
            {
                InvalidateNeighbors();
                BeginOpen(picked, OpenOrigin.FilePicker, true);
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException || ex is UnauthorizedAccessException || ex is IOException)
        {
            Notify("파일 선택에 실패했습니다: " + ex.Message);
        }
    }

    /// <summary>
    /// Each call takes a new request id, which makes any earlier open still running stale. With
    /// reportOpening false, no status text is set and open progress stays hidden until content
    /// appears. The open task is already running before AdoptAsync awaits it.
    /// </summary>
    private void BeginOpen(string path, OpenOrigin origin = OpenOrigin.Internal, bool reportOpening = true,
        bool quietWhenMissing = false)
    {
        long requestId = _openRequests.Begin();
        OpenDiagnosticLog.Requested(origin, path, requestId);
        _suppressOpenProgressUntilContent = !reportOpening;
        if (reportOpening)
        {
            ViewModel.Report("여는 중: " + path);
        }

        Task<BookOpenResult> opening = StartupBookOpen.BeginAsync(_opener, path, BookPathExists, _closing.Token);
        _ = AdoptAsync(path, origin, requestId, opening, quietWhenMissing);
    }

    /// <summary>
    /// Every await resumes on the UI thread (ConfigureAwait(true)), because fields, settings and
    /// the render loop are touched after each one.
    /// </summary>
    private async Task AdoptAsync(string path, OpenOrigin origin, long requestId, Task<BookOpenResult> opening, bool quietWhenMissing)
    {
        _openInFlight++;
        PublishViewerStatus();
        try
        {
            BookOpenResult result = await opening.ConfigureAwait(true);
            if (await DiscardIfStaleAsync(result, origin, path, requestId).ConfigureAwait(true))
            {
                return;
            }

            if (!result.IsSuccess)
            {
                // Failure handling also receives the request id and quietWhenMissing, which
                // BeginOpen passes in from its caller.
                HandleOpenFailure(in result, origin, path, requestId, quietWhenMissing);
                return;
            }

            // The book being left is recorded in history before _currentBookPath changes, while
            // _lastStatus.CurrentIndex still describes that book.
            OpenDiagnosticLog.Completed(origin, path, requestId, true, null);
            // The book being left keeps the page it was left at, as the shutdown save keeps the
            // last one's, so reopening it starts there.
            if (_currentBookPath is { } left)
                _settings = _settings with
                {
                    History = ReadingHistoryUpdater.Remember(_settings.History, left, _lastStatus.CurrentIndex,
                        DateTimeOffset.UtcNow, _pending.RecentFilesLimit),
                };
            _currentBookPath = path;
            _currentGeo = result.Geo;
            // Image preferences and the clipboard provider are set before the loop receives the
            // new content.
            ApplyOpenedImageState(in result);
            _filter?.OpenBook(path);
            RasterView? raster = result.Raster;
            if (raster != null)
            {
                // A raster book goes to the loop at once, and then a higher-quality bake starts
                // for it.
                _loop?.OpenRaster(raster);
                BeginBake(path, raster);
            }
            else if (result.Provider is not null)
            {
                // A folder book starts at the image that was opened, any other at the page the
                // reading history remembers for it.
                int remembered = ReadingHistoryUpdater.PageOf(_settings.History, path);
                // Only values above zero count, since zero also means "no record". For example,
                // remembered 5 in an archive opens page 5. In a folder book it opens
                // InitialPageIndex, and remembered 0 always falls back to InitialPageIndex.
                OpenPageBook(result.Provider, result.Title,
                    result.FolderPagePaths is null && remembered > 0 ? remembered : result.InitialPageIndex);
            }

            StartupTrace.MarkOnce("book-scheduled", ref _scheduledMarked);
            RememberBook(path);
            // Stored so the neighbors of this path can be worked out later.
            _deferredNeighborPath = path;
        }
        catch (OperationCanceledException)
        {
            // A cancelled open resets the suppression, so progress for later opens is not hidden.
            _suppressOpenProgressUntilContent = false;
        }
        finally
        {
            _openInFlight--;
            PublishViewerStatus();
        }
    }

    /// <summary>
    /// If a page is on screen, its mode, direction and fit carry over to the new book. Otherwise
    /// the saved view settings are used.
    /// </summary>
    private void OpenPageBook(PageProvider provider, string title, int initialPageIndex)
    {
        ViewModeKind mode = _lastStatus.HasContent ? _lastStatus.Mode : _settings.View.ViewMode;
        ReadingDirection direction = _lastStatus.HasContent ? _lastStatus.Direction : _settings.View.Direction;
        FitMode fit = _lastStatus.HasContent ? _lastStatus.Fit : _settings.View.Fit;
        _loop?.OpenBook(provider, title, initialPageIndex, mode, direction, fit);
    }

    /// <summary>
    /// Preferences embedded in the book come first, then the saved settings, then a new default
    /// ImagePreferences. The title is kept only when the result carries folder page paths.
    /// </summary>
    private void ApplyOpenedImageState(in BookOpenResult result)
    {
        _bookImagePreferences = result.EmbeddedImage;
        _folderPagePaths = result.FolderPagePaths;
        _folderPageTitle = result.FolderPagePaths is null ? null : result.Title;
        _clipboardProvider = result.Provider;
        ApplyImagePreferences(_bookImagePreferences ?? _settings.Image ?? new ImagePreferences());
    }

    private void BeginOpenSibling(bool forward)
    {
        // A running upscale comparison consumes the step, and no sibling book is opened.
        if (TryMoveUpscaleComparison(forward, "open-sibling-gate"))
        {
            return;
        }

        _ = OpenSiblingAsync(forward);
    }

    /// <summary>
    /// The FadeAway is created on first use and reused afterwards; each call holds for 1200 ms,
    /// then fades over 600 ms.
    /// </summary>
    private void ShowEdgeNotice(string message)
    {
        EdgeNoticeText.Text = message;
        _edgeNotice ??= new FadeAway(EdgeNotice, EdgeNoticeHold, EdgeNoticeFade);
        _edgeNotice.Show();
    }

    private void NoticeZoomChange(float zoomPercent)
    {
        // A non-finite value returns before the request flag is read, so the request stays
        // pending.
        if (!float.IsFinite(zoomPercent))
        {
            return;
        }

        bool requested = _zoomNoticeRequested;
        _zoomNoticeRequested = false;
        // NaN in the stored value marks that no zoom has been seen yet. That first value is only
        // recorded.
        bool first = float.IsNaN(_noticedZoomPercent);
        bool unchanged = !first && _noticedZoomPercent == zoomPercent;
        _noticedZoomPercent = zoomPercent;
        // Shown only when a notice was requested and the zoom really changed. For example, with
        // 100 stored, a requested 133.333 shows "133.3%", while a repeated 100 shows nothing. The
        // request flag is cleared on every finite call.
        if (!requested || first || unchanged)
        {
            return;
        }

        ShowEdgeNotice(string.Create(CultureInfo.CurrentCulture, $"{zoomPercent:0.#}%"));
    }

    /// <summary>
    /// The first completed result marks "book-opened", stale or not. A result whose request id is
    /// no longer current is logged and disposed, and true tells AdoptAsync to stop.
    /// </summary>
    private async Task<bool> DiscardIfStaleAsync(BookOpenResult result, OpenOrigin origin, string path, long requestId)
    {
        StartupTrace.MarkOnce("book-opened", ref _openedMarked);
        if (_openRequests.IsCurrent(requestId))
        {
            return false;
        }

        OpenDiagnosticLog.Discarded(origin, path, requestId);
        await DisposeUnusedOpenResultAsync(result).ConfigureAwait(true);
        return true;
    }

    /// <summary>
    /// A stale result may hold a provider, a raster or both, and each one present is disposed.
    /// </summary>
    private static async Task DisposeUnusedOpenResultAsync(BookOpenResult result)
    {
        if (result.Provider is not null)
        {
            await result.Provider.DisposeAsync().ConfigureAwait(true);
        }

        if (result.Raster != null)
        {
            await result.Raster.DisposeAsync().ConfigureAwait(true);
        }
    }
}
