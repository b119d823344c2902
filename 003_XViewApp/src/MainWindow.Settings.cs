using System.Runtime.InteropServices;
using Microsoft.UI.Xaml;
using XView.App.Chrome;
using XView.App.Composition;
using XView.App.Controls;
using XView.App.Diagnostics;
using XView.App.Dialogs;
using XView.App.Input;
using XView.App.Menu;
using XView.App.Overlays;
using XView.App.Rendering;
using XView.App.Settings;
using XView.App.Upscale;
using XView.Core.Filing;
using XView.Core.Geo;
using XView.Core.Raster;
using XView.Render.Backend;
using XView.Render.Filters;

namespace XView.App;

public sealed partial class MainWindow : Microsoft.UI.Xaml.Window, IViewerCommands, IShellCommands, IFilingSlotCommands, IFolderListCommands
{
    /// <summary>Recompresses one queued file into a free name beside it and reports the result on its queue row.</summary>
    private async Task RunQueuedRecompressAsync(BackgroundRecompressJob job, CancellationToken ct)
    {
        UpscaleQueue.Update(job.Id, "이름을 고르는 중 · " + RecompressQualityText(job.Quality), 0);
        string destination = await Task.Run(() => ChooseRecompressDestination(job), ct).ConfigureAwait(true);
        // ChooseRecompressDestination returns null when no free name exists in the same folder;
        // the job ends without writing anything.
        if (destination == null)
        {
            UpscaleQueue.Update(job.Id, "실패 · 같은 폴더에 빈 이름이 없습니다", 0, true);
            Notify("다시 압축을 건너뛰었습니다 — 빈 이름 없음: " + System.IO.Path.GetFileName(job.Path));
            return;
        }
        GeoReference geo = await Task.Run(() => ReadRecompressGeoReference(job), ct).ConfigureAwait(true);
        QueuedRecompressNotice notice = new QueuedRecompressNotice(this, job.Id, job.Quality);
        Progress<RecompressProgress> progress = new Progress<RecompressProgress>(notice.Report);
        // Recorded BEFORE the heavy step: a run that dies here still shows what was being attempted.
        DiagnosticLog.Write("recompress-start", $"file={System.IO.Path.GetFileName(job.Path)} quality={job.Quality} to={System.IO.Path.GetFileName(destination)}");
        BakeResult result = await Task.Run(() => RecompressToDestination(job, destination, geo, progress, ct), ct).ConfigureAwait(true);
        // Cancel is checked before the general failure branch so it gets its own row text and no
        // failure notice or log.
        if (result.Error == BakeError.Canceled)
        {
            UpscaleQueue.Update(job.Id, "취소됨 · 새 파일은 만들어지지 않았습니다", 0, true);
            return;
        }
        if (!result.IsSuccess)
        {
            UpscaleQueue.Update(job.Id, "실패 · " + result.Detail, 0, true);
            Notify($"다시 압축에 실패했습니다 ({result.Error}): {result.Detail}");
            DiagnosticLog.Write("recompress-failed", $"error={result.Error} detail={result.Detail}");
            return;
        }
        // Not tied to the job's token: the file already exists, so its size is read and reported
        // even if a cancel arrives now.
        long size = await System.Threading.Tasks.Task.Run(() => new FileInfo(destination).Length, CancellationToken.None).ConfigureAwait(true);
        UpscaleQueue.Update(job.Id, RecompressText.DescribeDone(destination, size), 100, true);
        Notify(RecompressText.DescribeDone(destination, size));
        DiagnosticLog.Write("recompress-done", $"to={System.IO.Path.GetFileName(destination)} bytes={size}");
    }

    /// <summary>A free name beside the file for the job's quality, or null when none is left.</summary>
    private static string? ChooseRecompressDestination(BackgroundRecompressJob job) =>
        RecompressNaming.Choose(job.Path, job.Quality, File.Exists);

    /// <summary>The file's georeference, which the new file carries over.</summary>
    private static GeoReference ReadRecompressGeoReference(BackgroundRecompressJob job) => GeoTiffFile.Read(job.Path);

    private static BakeResult RecompressToDestination(BackgroundRecompressJob job, string destination, GeoReference geo,
        IProgress<RecompressProgress> progress, CancellationToken ct) =>
        RecompressWriter.Write(job.Path, destination, job.Quality, geo, progress, ct);

    /// <summary>Shows a queued recompress's progress on its queue row, in whole percents.</summary>
    private sealed class QueuedRecompressNotice
    {
        private readonly MainWindow _owner;
        private readonly long _id;
        private readonly int _quality;
        private int _lastPercent = -1;

        public QueuedRecompressNotice(MainWindow owner, long id, int quality)
        {
            _owner = owner;
            _id = id;
            _quality = quality;
        }

        /// <summary>Arrives on the UI thread: the Progress it is wrapped in was made there.</summary>
        public void Report(RecompressProgress step)
        {
            if (step.TilesTotal <= 0) return;
            int percent = (int)(step.TilesDone * 100L / step.TilesTotal);
            if (percent == _lastPercent) return;
            _lastPercent = percent;
            _owner.UpscaleQueue.Update(_id, RecompressProgressText(_quality, percent), percent);
        }
    }

    /// <summary>Resolves the report product key once and builds the report client in the background.</summary>
    private void InitializeReporting()
    {
        string productKey = ReportProductKey.Resolve();
        // Without a product key no client is built; the feedback dialog then receives a null task.
        if (productKey is null) return;
        _reportApiTask = Task.Run(() => new XViewReportApi(productKey, null), _closing.Token);
    }

    /// <summary>Opens the feedback dialog on the user's explicit request.</summary>
    public void ShowFeedback() => _ = ShowFeedbackAsync(criticalLaunch: false);

    private async Task ShowFeedbackAsync(bool criticalLaunch)
    {
        Microsoft.UI.Xaml.XamlRoot root = Content?.XamlRoot;
        if (root is null) return;
        try
        {
            await FeedbackDialog.ShowFeedbackAsync(
                    root, _reportApiTask, criticalLaunch, WinRT.Interop.WindowNative.GetWindowHandle(this), _closing.Token)
                .ConfigureAwait(true);
        }
        catch (OperationCanceledException) { /* shutdown closed the dialog */ }
    }

    private void OfferCrashFeedback()
    {
        // Offered at most once per run, and only when the previous session did not record a clean
        // end.
        if (_crashFeedbackOffered || _previousSessionEndedCleanly) return;
        _crashFeedbackOffered = true;
        _ = ShowFeedbackAsync(criticalLaunch: true);
    }

    private async Task DisposeReportingAsync()
    {
        Task<XViewReportApi> task = _reportApiTask;
        // Cleared before awaiting so a second call during shutdown finds nothing and returns.
        _reportApiTask = null;
        if (task is null) return;
        // Awaiting the build task also surfaces its construction failure; the listed kinds are
        // swallowed so shutdown continues.
        try { (await task.ConfigureAwait(true)).Dispose(); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException or OperationCanceledException)
        { }
    }

    /// <summary>
    /// A rasterization scale that is missing or not a known value falls back to the monitor's scale
    /// for this window handle.
    /// </summary>
    private double CurrentDpiScale() => Content?.XamlRoot?.RasterizationScale is { } scale &&
        DisplayWorkArea.IsKnownScale(scale)
        ? scale
        : MonitorScale.OfWindow(WinRT.Interop.WindowNative.GetWindowHandle(this));

    /// <summary>
    /// Applies loaded settings to shell state, restores the window placement, starts tracking
    /// window changes and shows the load report's message, if any.
    /// </summary>
    private void AdoptSettings(SettingsLoadReport report)
    {
        _zoomStep = _settings.View.ZoomStep;
        ApplyPageRepeatDuration();
        _shellState.RecentBooks = _settings.History.RecentBooks;
        _viewerState.IsToolBarPinned = _settings.View.ToolbarPinned;
        TitleBar.SetMenuPinned(_viewerState.IsToolBarPinned);
        // The viewer chrome's folder-list panel — state the shell never sees.
        ViewerHost.IsFolderListPinned = _settings.View.FolderListPinned;
        ViewerHost.FolderListPanelWidth = _settings.View.FolderListWidth;
        ViewerHost.IsFolderListDockedRight = _settings.View.FolderListDockRight;
        ViewerHost.FolderListPanelOpacity = _settings.View.FolderListOpacity;
        ViewerHost.FolderListFilter = _settings.View.FolderListFilter;
        TitleBar.ShowResourceMeter = _settings.View.ShowResourceMeter;
        ApplyStartupPlacement();
        // Subscribed after the startup placement so applying it does not itself trigger a save.
        AppWindow.Changed += OnAppWindowChanged;
        string message = report.Message;
        if (message != null) Toast.Post(message);
    }

    /// <summary>
    /// Applies the remembered placement when restoring it is enabled and it resolves against the
    /// current displays, then records the resulting bounds.
    /// </summary>
    private void ApplyStartupPlacement()
    {
        if (!_pending.RestoreWindowPlacement) return;
        WindowPlacement placement = WindowPlacementResolver.Resolve(_settings.Window, _displays.GetWorkAreas());
        if (placement is null) return;
        _placement.Apply(placement);
        // Only a placement that resolves against the current work areas is applied; the captured
        // bounds are then the baseline that later saves start from.
        _bounds.Observe(_placement.Capture());
    }

    /// <summary>
    /// Applies the remembered view preferences as render commands and chrome state, then the image
    /// preferences, the raster cache limit and the background cache and upscale work sweeps.
    /// </summary>
    private void ApplyStartupPreferences()
    {
        ViewPreferences view = _settings.View;
        Post(new RenderCommand(RenderCommandKind.SetViewMode, (int)view.ViewMode));
        Post(new RenderCommand(RenderCommandKind.SetReadingDirection, (int)view.Direction));
        Post(new RenderCommand(RenderCommandKind.SetFitMode, (int)view.Fit));
        Post(new RenderCommand(RenderCommandKind.SetShrinkOversizedOnly, _pending.ShrinkOversizedOnly ? 1f : 0f));
        Chrome.SetAlwaysOnTop(view.AlwaysOnTop);
        _viewerState.IsToolBarPinned = view.ToolbarPinned;
        TitleBar.SetMenuPinned(_viewerState.IsToolBarPinned);
        ViewerHost.IsFolderListPinned = view.FolderListPinned;
        ViewerHost.FolderListPanelWidth = view.FolderListWidth;
        ViewerHost.IsFolderListDockedRight = view.FolderListDockRight;
        ViewerHost.FolderListPanelOpacity = view.FolderListOpacity;
        ViewerHost.FolderListFilter = view.FolderListFilter;
        TitleBar.ShowResourceMeter = view.ShowResourceMeter;
        ApplyImagePreferences(_settings.Image ?? new ImagePreferences());
        _bakery.ApplyLimit(_settings.RasterCacheGigabytes);
        _ = Task.Run(() => _bakery.Sweep());
        // Stale upscale work folders are swept, keeping the folders of a pending comparison.
        string[] keep = _settings.Upscale.PendingComparison?.Results
                                .Select(result => System.IO.Path.GetDirectoryName(result.Path) ?? string.Empty)
                                .Where(directory => directory.Length > 0).ToArray() ?? [];
        string upscaleRoot = UpscalePaths.ResolveRoot(_settings.Upscale.WorkRoot);
        _ = Task.Run(() => UpscalePaths.SweepStale(upscaleRoot, UpscalePaths.StaleAge, keep, DateTime.UtcNow));
    }

    private void ApplyImagePreferences(ImagePreferences image)
    {
        if (_filter is not null)
        {
            _filter.Settings = image.ToFilterSettings();
            DiagnosticLog.Write("filter-policy", $"requested={image.FilterLevel} policy={_filter.Settings.Level} enabled={_filter.IsEnabled} soften={_filter.Settings.ClampedSoftenAmount:F2} sharpen={_filter.Settings.ClampedSharpenAmount:F2}");
        }
        // The scaling and brightness ride the command queue, followed by a repaint.
        Post(new RenderCommand(RenderCommandKind.SetInterpolation, (int)image.Interpolation));
        Post(new RenderCommand(RenderCommandKind.SetBrightness, image.Brightness));
        Post(new RenderCommand(RenderCommandKind.Redraw));
    }

    /// <summary>
    /// Steps the image brightness by <paramref name="steps"/> and mirrors the result in the quality panel.
    /// </summary>
    private void AdjustBrightness(int steps)
    {
        ImagePreferences current = _bookImagePreferences ?? _settings.Image ?? new ImagePreferences();
        PageBrightness stepped = PageBrightness.Of(current.Brightness).Shift(steps);
        ApplyImageQuality(current with { Brightness = stepped.Factor });
        QualityPanel.Refresh(_bookImagePreferences ?? _settings.Image ?? new ImagePreferences());
    }

    /// <summary>
    /// Applies one image-quality value: to the current book's preferences when it has its own,
    /// otherwise to the persisted default, which is then saved.
    /// </summary>
    private void ApplyImageQuality(ImagePreferences image)
    {
        // A book with its own preferences is changed in memory only; the persisted default and the
        // save are left untouched.
        if (_bookImagePreferences is not null)
        {
            _bookImagePreferences = image;
            ApplyImagePreferences(image);
            return;
        }
        // Normalized before being applied, so the raster cache limit and sweep act on clamped
        // values.
        _settings = SettingsNormalizer.Normalize(_settings with { Image = image });
        ApplyImagePreferences(_settings.Image ?? new ImagePreferences());
        _bakery.ApplyLimit(_settings.RasterCacheGigabytes);
        _ = Task.Run(() => _bakery.Sweep());
        RequestSave();
    }

    /// <summary>Position, size and presenter changes are recorded and saved through the debounced scheduler.</summary>
    private void OnAppWindowChanged(Microsoft.UI.Windowing.AppWindow sender, Microsoft.UI.Windowing.AppWindowChangedEventArgs args)
    {
        if (!args.DidPositionChange && !args.DidSizeChange && !args.DidPresenterChange) return;
        _bounds.Observe(_placement.Capture());
        RequestSave();
    }

    /// <summary>
    /// Requests a save of the current settings document through the debounced scheduler.
    /// Nothing is requested while the shutdown drain is running.
    /// </summary>
    private void RequestSave()
    {
        // During the shutdown drain the final document is requested directly; later requests would
        // race the writer being disposed.
        if (_shuttingDown) return;
        // Capture may return null, in which case the previous window bounds are kept rather than
        // cleared.
        _settings = _settings with { Window = _bounds.Capture(_settings.Window?.Unknown) ?? _settings.Window };
        _saves.Request(_settings);
    }

    /// <summary>View-preference traffic is rare: mutate the one roamed document and request its save.</summary>
    private void RequestViewPreferenceSave()
    {
        _settings = _settings with
        {
            View = _settings.View with
            {
                ViewMode = _lastStatus.Mode,
                Fit = _lastStatus.Fit,
                Direction = _lastStatus.Direction,
                AlwaysOnTop = Chrome.IsAlwaysOnTop,
                ToolbarPinned = _viewerState.IsToolBarPinned,
                FolderListPinned = ViewerHost.IsFolderListPinned,
                FolderListDockRight = ViewerHost.IsFolderListDockedRight,
            },
        };
        RequestSave();
    }

    /// <summary>Records a book in the reading history, keeping its remembered page.</summary>
    private void RememberBook(string path)
    {
        int page = ReadingHistoryUpdater.PageOf(_settings.History, path);
        _settings = _settings with
        {
            History = ReadingHistoryUpdater.Remember(
                _settings.History,
                path,
                page >= 0 ? page : 0,
                DateTimeOffset.UtcNow,
                _pending.RecentFilesLimit),
        };
        // The opened list is history; keep the panel list consistent with it.
        _shellState.RecentBooks = _settings.History.RecentBooks;
        RequestSave();
    }

    /// <summary>
    /// Applies a settings-dialog commit: adopts the new settings and pending values into their
    /// consumers and requests a save.
    /// </summary>
    private void ApplySettings(XView.App.Dialogs.SettingsDialogResult outcome)
    {
        ViewPreferences oldView = _settings.View;
        // The work root is taken from the dialog result while every other upscale field keeps its
        // current in-memory value.
        _settings = outcome.Settings with
        {
            Upscale = _settings.Upscale with { WorkRoot = outcome.Settings.Upscale.WorkRoot },
        };
        _zoomStep = _settings.View.ZoomStep;
        ApplyPageRepeatDuration();
        // List membership depends on these settings, so folder neighbors must be recomputed when
        // they change.
        if (!string.Equals(oldView.FolderListUncheckedExtensions, _settings.View.FolderListUncheckedExtensions, StringComparison.Ordinal)
            || !string.Equals(oldView.FolderListCustomExtensions, _settings.View.FolderListCustomExtensions, StringComparison.Ordinal))
        {
            // Cached neighbors are discarded first so nothing reads the old list while the async
            // refresh runs.
            InvalidateNeighbors();
            string bookPath = _currentBookPath;
            if (bookPath is not null) _ = RefreshNeighborsAsync(bookPath);
        }
        XView.App.Dialogs.PendingSettings value = outcome.Pending;
        _pending.ShrinkOversizedOnly = value.ShrinkOversizedOnly;
        _pending.PixelBudgetMegabytes = value.PixelBudgetMegabytes;
        _pending.RestoreWindowPlacement = value.RestoreWindowPlacement;
        _pending.RecentFilesLimit = value.RecentFilesLimit;
        _pending.DestinationFolder = value.DestinationFolder;
        _pending.Collision = value.Collision;
        _pending.Verification = value.Verification;
        _pending.UndoDepth = value.UndoDepth;
        _pending.AutoAdvanceAfterFiling = value.AutoAdvanceAfterFiling;
        _settings = _settings with { Pending = _pending with { } };
        if (_filer.Undo.Depth != _pending.UndoDepth)
        {
            // A log's depth is fixed when it is made, so a new log takes over the kept entries.
            FilingUndoLog undo = new FilingUndoLog(_pending.UndoDepth);
            undo.Restore(_filer.Undo.Snapshot());
            _filer = new ArchiveFiler(undo);
        }
        _shellState.RecentBooks = _settings.History.RecentBooks;
        // The slot buttons show the folders FileToSlot now files into; the bar is built only at
        // start otherwise, so edited slots would keep their old labels until the next launch.
        ViewerHost.ApplyFilingSlots(_settings.Filing);
        // Re-running the startup preferences reapplies render modes, chrome state, image
        // preferences and the cache sweeps from the new settings.
        ApplyStartupPreferences();
        // Persisted roamed state.
        RequestSave();
    }

    /// <summary>Applies the configured minimum visible duration of a repeated page step.</summary>
    private void ApplyPageRepeatDuration()
    {
        _repeat.SetMinimumVisibleDuration(TimeSpan.FromSeconds(_settings.View.PageRepeatVisibleSeconds));
    }

    /// <summary>
    /// Final visibility for the status bar and the toolbar: the status bar follows the chrome
    /// visibility and its shell toggle, the toolbar its shell toggle.
    /// </summary>
    private void ApplyChromeVisibility()
    {
        // Both bars are named elements inside the viewer chrome, so reach each by name.
        // Resolved once, then cached — not per change.
        if (_statusBarElement is null)
            _statusBarElement = ViewerHost.FindName("StatusBar") as Microsoft.UI.Xaml.UIElement;
        if (_toolBarElement is null)
            _toolBarElement = ViewerHost.FindName("ToolBar") as Microsoft.UI.Xaml.UIElement;
        var chrome = Chrome.ChromeVisibility;
        if (_statusBarElement is not null)
            _statusBarElement.Visibility = chrome == Microsoft.UI.Xaml.Visibility.Visible && _shellState.IsStatusBarVisible
                ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        if (_toolBarElement is not null)
            _toolBarElement.Visibility = _shellState.IsToolBarVisible
                ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
    }

    /// <summary>
    /// Shutdown: restore rotated monitors first, capture placement, remember the open book, request
    /// the final settings document and wait for the writer to finish.
    /// </summary>
    private async Task SaveOnShutdownAsync()
    {
        // Monitors are restored before capture so the saved placement is measured on the restored
        // display layout.
        await RestoreRotatedMonitorsAsync().ConfigureAwait(true);
        _bounds.Observe(_placement.Capture());
        // This window's open book is remembered with its current page.
        string bookPath = _currentBookPath;
        if (bookPath is not null)
            _settings = _settings with
            {
                History = ReadingHistoryUpdater.Remember(
                    _settings.History,
                    bookPath,
                    _lastStatus.CurrentIndex,
                    DateTimeOffset.UtcNow,
                    _pending.RecentFilesLimit),
            };
        _settings = _settings with
        {
            LastSessionEndedCleanly = true,
            Window = _bounds.Capture(_settings.Window?.Unknown) ?? _settings.Window,
            View = _settings.View with
            {
                ViewMode = _lastStatus.Mode,
                Fit = _lastStatus.Fit,
                Direction = _lastStatus.Direction,
                AlwaysOnTop = Chrome.IsAlwaysOnTop,
                ToolbarPinned = _viewerState.IsToolBarPinned,
                FolderListPinned = ViewerHost.IsFolderListPinned,
                FolderListDockRight = ViewerHost.IsFolderListDockedRight,
                ZoomStep = _zoomStep,
            },
        };
        _saves.Request(_settings);
        // Disposing the scheduler waits for the writer to finish, so the final document is written
        // before shutdown continues.
        await _saves.DisposeAsync().ConfigureAwait(true);
    }

    /// <summary>The settings writer's failure path — a message to the user.</summary>
    private void OnSaveFailed(Exception error) => Notify("설정을 저장하지 못했습니다: " + error.Message);

    /// <summary>Starts opening the startup book early, before the window content is built.</summary>
    private void BeginEarlyStartupOpen()
    {
        string bookPath = StartupBookPath();
        if (bookPath is null) return;
        _startupOpenRequestId = _openRequests.Begin();
        _startupOpen = StartupBookOpen.BeginAsync(_opener, bookPath, BookPathExists, _closing.Token);
    }

    /// <summary>
    /// The book to open at startup: the command-line path first, otherwise the last book when
    /// reopening is enabled and the previous session ended cleanly.
    /// </summary>
    private string StartupBookPath()
    {
        if (!string.IsNullOrWhiteSpace(_startupPath)) return _startupPath;
        // The last book is reopened only after a clean end, so a book that crashed the app is not
        // reopened automatically.
        if (!_settings.RestoreLastBookOnLaunch || !_previousSessionEndedCleanly) return null;
        string remembered = _settings.History.LastBookPath;
        return string.IsNullOrWhiteSpace(remembered) ? null : remembered;
    }

    /// <summary>
    /// Adopts the early startup open, if one was started; the pending open is consumed exactly once.
    /// </summary>
    private void BeginStartupOpen()
    {
        Diagnostics.StartupTrace.Mark("startup-open-begin");
        Task<BookOpenResult> early = _startupOpen;
        // Cleared before any early return so the reclaim path cannot dispose a task that was
        // adopted here.
        _startupOpen = null; // consumed exactly once
        if (early is null) return;
        string startupBookPath = StartupBookPath();
        // The path is recomputed; if it no longer resolves, the early open is left unadopted.
        if (startupBookPath is null) return;
        ViewModel.Report("여는 중: " + startupBookPath);
        OpenOrigin origin = string.IsNullOrWhiteSpace(_startupPath)
            ? OpenOrigin.SessionRestore
            : OpenOrigin.FileAssociation;
        OpenDiagnosticLog.Requested(origin, startupBookPath, _startupOpenRequestId);
        // The last argument is true only for a restored last book, not a command-line open.
        _ = AdoptAsync(startupBookPath, origin, _startupOpenRequestId, early, string.IsNullOrWhiteSpace(_startupPath));
    }

    /// <summary>
    /// After the first page is painted: returns to the page remembered across an image save, then
    /// runs the deferred neighbor refresh.
    /// </summary>
    private void OnFirstPagePainted()
    {
        if (_reopenPageAfterImageSave is int page)
        {
            // Cleared before posting so a later first paint does not jump back to the same page.
            _reopenPageAfterImageSave = null;
            Post(new RenderCommand(RenderCommandKind.GoToPage, page));
        }
        string path = _deferredNeighborPath;
        // Taken and cleared at once, so the neighbor refresh runs at most once per deferred path.
        _deferredNeighborPath = null;
        if (path is not null) _ = RefreshDeferredNeighborsAsync(path);
    }

    private async Task RefreshDeferredNeighborsAsync(string path)
    {
        await RefreshNeighborsAsync(path).ConfigureAwait(true);
        Diagnostics.StartupTrace.MarkOnce("neighbors-done", ref _neighborsMarked);
    }

    /// <summary>Disposes the result of a startup open that was never adopted.</summary>
    private async Task ReclaimUnadoptedStartupBookAsync()
    {
        Task<BookOpenResult> pending = _startupOpen;
        _startupOpen = null;
        if (pending is null) return;
        try
        {
            BookOpenResult result = await pending.ConfigureAwait(true);
            // Both the provider and the raster are disposed, since no viewer took ownership of
            // them.
            if (result.Provider is not null) await result.Provider.DisposeAsync().ConfigureAwait(true);
            if (result.Raster is not null) await result.Raster.DisposeAsync().ConfigureAwait(true);
        }
        catch (OperationCanceledException) { }
    }

    void IShellCommands.QueueTranslate() => BeginQueueTranslate();

    /// <summary>
    /// Queues an AI translation of the current page after checking the target, the server address,
    /// the API key and the batch lane.
    /// </summary>
    private void BeginQueueTranslate()
    {
        if (!XView.App.Translate.TranslateTarget.TryResolve(_currentBookPath, _displayedFile.Path, out XView.App.Translate.TranslateTarget target, out string reason)) { Notify(reason); return; }
        // Only absolute http or https addresses pass; any other scheme is rejected with the same
        // notice.
        if (!Uri.TryCreate(_settings.Translate.Endpoint, UriKind.Absolute, out Uri endpoint)
            || !string.Equals(endpoint.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(endpoint.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            Notify("AI 번역 서버 주소가 올바르지 않습니다: '" + _settings.Translate.Endpoint + "'. 도구 › 설정 › AI 번역에서 고쳐 주세요."); return;
        }
        string key = XView.App.Translate.TranslateCredentialStore.Read();
        if (key.Length == 0) { Notify("AI 번역 API 키가 없습니다. 도구 › 설정 › AI 번역에서 키를 넣어 주세요."); return; }
        string blocked = XView.App.Batch.BatchLaneGate.BlockedReason(CurrentBatchLane, XView.App.Batch.BatchLane.Translate);
        if (blocked != null) { Notify(blocked); return; }
        string targetKey = System.IO.Path.GetFullPath(target.Path);
        // Keyed by full path, so two spellings of the same file count as one pending translation.
        if (_translateByPath.ContainsKey(targetKey)) { Toast.PostBriefFade("이미 번역 대기 중입니다."); return; }
        XView.App.Translate.TranslateSaveMode mode = _settings.Translate.SaveMode;
        // Ids come from a counter shared by batch jobs, so a queue row id never repeats across job
        // kinds.
        long id = Interlocked.Increment(ref _nextBatchJobId);
        BackgroundTranslateJob job = new BackgroundTranslateJob(id, target, mode, endpoint, key);
        _translateJobs.Enqueue(job);
        _translateByPath.Add(targetKey, job);
        UpscaleQueue.Add(id, target.Path, XView.App.Translate.TranslateQueueText.Label(mode));
        Notify("AI 번역 대기열에 추가했습니다: " + System.IO.Path.GetFileName(target.Path) + " · " + XView.App.Translate.TranslateQueueText.Label(mode));
        DiagnosticLog.Write("translate-queued", $"file={System.IO.Path.GetFileName(target.Path)} kind={target.Kind} mode={mode}");
        // The running flag keeps a single drain loop; jobs added while it runs are picked up by
        // its dequeue loop.
        if (!_translateQueueRunning) _ = ObserveTranslateQueueAsync();
    }

    /// <summary>
    /// Drains the translate queue one job at a time. On window close the remaining jobs are
    /// dropped; otherwise jobs queued after the loop ended start a new drain.
    /// </summary>
    private async Task ObserveTranslateQueueAsync()
    {
        _translateQueueRunning = true;
        try
        {
            while (_translateJobs.TryDequeue(out BackgroundTranslateJob job))
            {
                try { await RunOwnedTranslateAsync(job).ConfigureAwait(true); }
                finally { RemoveTranslateIdentity(job); job.Dispose(); }
            }
        }
        catch (OperationCanceledException) { }
        catch (COMException) when (_closing.IsCancellationRequested) { }
        catch (Exception exception)
        {
            DiagnosticLog.Write("translate-queue-loop-failed", "type=" + exception.GetType().Name + " message=" + exception.Message);
            Notify("AI 번역 대기열을 계속하지 못했습니다: " + exception.Message);
        }
        finally
        {
            _translateQueueRunning = false;
            // On close, any jobs still queued are dequeued and disposed here and their path
            // entries dropped, so the registry ends empty and nothing restarts.
            if (_closing.IsCancellationRequested) while (_translateJobs.TryDequeue(out BackgroundTranslateJob orphan)) using (orphan) RemoveTranslateIdentity(orphan);
            // A job enqueued after the while loop saw an empty queue but before this flag was
            // cleared would otherwise never run; a new drain picks it up.
            if (_translateJobs.Count > 0 && !_closing.IsCancellationRequested) _ = ObserveTranslateQueueAsync();
        }
    }

    /// <summary>
    /// Runs one translate job under a token linked to the window's closing; a user cancel marks
    /// its queue row as canceled.
    /// </summary>
    private async Task RunOwnedTranslateAsync(BackgroundTranslateJob job)
    {
        CancellationTokenSource linked = job.CreateLinkedCancellation(_closing.Token);
        try { await RunQueuedTranslateAsync(job, linked.Token).ConfigureAwait(true); }
        catch (OperationCanceledException) when (job.IsCancellationRequested && !_closing.IsCancellationRequested)
        {
            UpscaleQueue.Update(job.Id, "취소됨 · 원본은 그대로입니다", 0, true);
            DiagnosticLog.Write("translate-canceled", "file=" + Path.GetFileName(job.Target.Path));
        }
        finally { linked.Dispose(); }
    }

    /// <summary>Cancels a queued translate job by its visible row id and removes its identity.</summary>
    private bool TryCancelQueuedTranslate(long jobId)
    {
        BackgroundTranslateJob job = _translateByPath.Values.FirstOrDefault(candidate => candidate.Id == jobId);
        if (job is null) return false;
        UpscaleQueue.Update(job.Id, "취소 중…", 0, false);
        job.Cancel();
        // The identity is dropped at once so the same page can be queued again while the cancelled
        // job is still unwinding.
        RemoveTranslateIdentity(job);
        return true;
    }

    /// <summary>
    /// Removes a translate identity only while the registry still maps its path to exactly this job.
    /// </summary>
    private void RemoveTranslateIdentity(BackgroundTranslateJob job)
    {
        string key = System.IO.Path.GetFullPath(job.Target.Path);
        // A cancelled job's path may already be re-queued as a new job; the id check keeps the
        // newer job's entry from being removed by the old job's cleanup.
        if (_translateByPath.TryGetValue(key, out BackgroundTranslateJob mapped)
            && mapped.Id == job.Id) _translateByPath.Remove(key);
    }

    /// <summary>
    /// One queued translation in its own work folder under the upscale work root; the folder is
    /// deleted in the background afterwards.
    /// </summary>
    private async Task RunQueuedTranslateAsync(BackgroundTranslateJob job, CancellationToken cancellationToken)
    {
        UpscaleQueue.Update(job.Id, "준비 중…", 0);
        string scratchRoot = XView.App.Upscale.UpscalePaths.ResolveRoot(_settings.Upscale.WorkRoot);
        (bool made, string scratchDirectory, string failure) = await Task.Run(() =>
        {
            if (!XView.App.Upscale.UpscalePaths.TryCreateWorkDirectory(scratchRoot, out string folder, out string detail))
                return (false, string.Empty, detail);
            return (true, folder, string.Empty);
        }, cancellationToken).ConfigureAwait(true);
        if (!made)
        {
            // failure is always set by the lambda, so the fallback text applies only if
            // detail came back null.
            FailTranslate(job, failure ?? "작업 폴더를 만들 수 없습니다.");
            return;
        }
        // The work folder is marked in use so that sweeps leave it alone.
        _upscaleWorkDirectoriesInUse.Add(scratchDirectory);
        try { await RunQueuedTranslateInAsync(job, scratchDirectory, cancellationToken).ConfigureAwait(true); }
        finally
        {
            _upscaleWorkDirectoriesInUse.Remove(scratchDirectory);
            // Deletion runs after the in-use mark is gone and is not awaited, so a slow delete
            // never delays the next queued job.
            _ = Task.Run(() => XView.App.Upscale.UpscalePaths.TryDeleteWorkDirectory(scratchDirectory, scratchRoot));
        }
    }
}
