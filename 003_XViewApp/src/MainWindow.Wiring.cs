/*
 * Builds the main window, then runs background AI upscales one at a time. The constructor copies
 * settings and startup paths, creates the services, starts the early open and hooks input and
 * chrome events. OnRootLoaded builds the Win2D renderer and starts the remaining startup work.
 * EnqueueBackgroundUpscale checks a request and queues it in _backgroundUpscaleJobs, indexed by
 * full path in _backgroundUpscaleByPath. ObserveBackgroundUpscaleQueueAsync drains that queue on
 * the UI thread, and RunBackgroundUpscaleAsync gives each job a work directory, listed in
 * _upscaleWorkDirectoriesInUse until it ends. The half-split comparison overlay is loaded under a
 * version number, so a load overtaken by a newer one is dropped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.Win32;
using SharpCompress.Archives;
using SharpCompress.Compressors;
using SkiaSharp;
using Windows.ApplicationModel.Activation;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics.DirectX;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;
using WinRT;
using XView.App.Batch;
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
using XView.App.Threading;
using XView.App.Update;
using XView.App.Upscale;
using XView.App.ViewModels;
using XView.Core.Duplicates;
using XView.Core.Filing;
using XView.Core.Library;
using XView.Native;
using XView.Render.Backend.Win2D;
using XView.Render.Filters;

namespace XView.App;
/// <summary>Application root view that composes the viewer, shell, rendering, and background services.</summary>
public sealed partial class MainWindow : Window, IViewerCommands, IShellCommands, IFilingSlotCommands, IFolderListCommands
{
    public ShellViewModel ViewModel { get; } = new();
    private readonly OpenRequestOrder _openRequests = new();
    private readonly DisplayedFileTracker _displayedFile = new();
    private float _noticedZoomPercent = float.NaN;
    private double _upscaleSplitRatio = .5;
    private UpscaleZoom _upscaleZoom = UpscaleZoom.Fitted;

    private readonly BookEraser _eraser = new();
    /// <summary>
    /// Keys compare case-insensitively, so two spellings of one monitor name share an entry.
    /// </summary>
    private readonly Dictionary<string, DisplayMode> _rotatedMonitors = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _queue = [];
    private readonly DuplicateSweeper _sweeper = new();
    private readonly FolderArrangementMemory _arrangements = new();
    /// <summary>Settles the auto-shown quality launcher before collapsing it.</summary>
    private readonly DispatcherTimer _qualityLauncherHideTimer = new() { Interval = QualityLauncherHideDelay };
    private int _openProgressSeconds = -1;
    private readonly Queue<BackgroundRecompressJob> _recompressJobs = new();
    /// <summary>
    /// Keys compare ordinal-ignore-case.
    /// </summary>
    private readonly Dictionary<string, BackgroundRecompressJob> _recompressByPath = new(StringComparer.OrdinalIgnoreCase);
    private double _zoomStep = 1.2;
    private readonly Queue<BackgroundTranslateJob> _translateJobs = new();
    private readonly Dictionary<string, BackgroundTranslateJob> _translateByPath = new(StringComparer.OrdinalIgnoreCase);
    private readonly UpdateNotice _updateNotice = new();
    /// <summary>
    /// Run order for background upscales; the loop in ObserveBackgroundUpscaleQueueAsync dequeues
    /// from here.
    /// </summary>
    private readonly Queue<BackgroundUpscaleJob> _backgroundUpscaleJobs = new();
    /// <summary>
    /// Maps a source's full path, compared case-insensitively, to its queued or running job, so a
    /// second request for the same file is refused and a cancel can find the job by id.
    /// </summary>
    private readonly Dictionary<string, BackgroundUpscaleJob> _backgroundUpscaleByPath = new(StringComparer.OrdinalIgnoreCase);
    private readonly UpscaleStatusNotice _upscaleNotice = new();
    /// <summary>
    /// A job's work directory is added when it starts and removed in its finally block;
    /// UpscaleDirectoriesInUse starts from a copy of this set.
    /// </summary>
    private readonly HashSet<string> _upscaleWorkDirectoriesInUse = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Cancels application-owned background work during shutdown.</summary>
    private readonly CancellationTokenSource _closing = new();
    private readonly BookNeighborhoodCache _neighbors = new();
    private readonly KeyRepeatThrottle _repeat = new();
    private readonly ViewerState _viewerState = new();
    private readonly ShellState _shellState = new();
    private readonly ViewportResizeGate _resizeGate = new();
    private readonly WindowCloseGate _closeGate = new();
    private FrameStatus _lastStatus = FrameStatus.Empty;

    /// <summary>Creates the WinUI shell with startup paths, restored settings, and service wiring.</summary>
    public MainWindow(IReadOnlyList<string> startupPaths, SettingsStore store, SettingsLoadReport report)
    {
        // Null for any of the three arguments throws before any field is set.
        ArgumentNullException.ThrowIfNull(startupPaths);
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(report);
        // Created first because WireControls hands it to the title bar and ApplyTitleBarPlacement
        // reads it.
        Chrome = new WindowChromeController(this);
        // ToArray copies the list, so later changes to the caller's list do not reach this window.
        _startupPaths = startupPaths.ToArray();
        // An empty launch leaves _startupPath null; otherwise the first path is the one opened.
        _startupPath = _startupPaths.Length == 0 ? null : _startupPaths[0];
        // A copy, since the dialog's values are written into it; the loaded document may share its section.
        _pending = report.Settings.Pending with { };
        // The pixel budget comes from the pending copy, so it follows the values the settings
        // dialog edits.
        _services = new AppServices(PixelBudgetPolicy.Resolve(_pending.PixelBudgetMegabytes));
        _bakery = new RasterBakeService(_services);
        _opener = new BookOpener(_services, _bakery);
        // The filing undo history holds at most UndoDepth steps from the pending settings.
        _filer = new ArchiveFiler(new FilingUndoLog(_pending.UndoDepth));
        _store = store;
        // The live settings are marked as not ended cleanly for this run; the next line keeps the
        // value that was loaded.
        _settings = report.Settings with { LastSessionEndedCleanly = false };
        _previousSessionEndedCleanly = report.Settings.LastSessionEndedCleanly;
        // Save failures are reported back through OnSaveFailed.
        _saves = new SettingsSaveScheduler(store, OnSaveFailed);
        _bounds = new RestoredBoundsTracker(_settings.Window);
        // CurrentDpiScale is passed as a method, so placement reads the scale at the time it asks.
        _placement = new AppWindowPlacementHost(AppWindow, CurrentDpiScale);
        _displays = new DisplayLayoutSource();

        // A multi-book desktop selection is an exact visit order. Build that
        // chain before the early startup open; a single-path launch lets the
        // current folder order settle later.
        if (_startupPaths.Length > 1)
        {
            _folderList = BookNeighborhood.FromSelectedPaths(_startupPaths);
        }

        // Starts before InitializeComponent; BeginStartupOpen runs later, from OnRootLoaded, once
        // the renderer exists.
        BeginEarlyStartupOpen();

        // Named XAML elements such as Root, SwapPanel and TitleBar exist only after this call, so
        // every line below that touches them must follow it.
        InitializeComponent();
        var icon = Path.Combine(AppContext.BaseDirectory, "Assets", "xview.ico");
        // A missing icon file leaves the default icon and raises no error.
        if (File.Exists(icon)) AppWindow.SetIcon(icon);
        // Both helpers bind to this window's DispatcherQueue, so they post work to its UI thread.
        _dispatcher = new UiDispatcher(DispatcherQueue);
        _cursorAutoHide = new(DispatcherQueue);
        InitializeReporting();
        AdoptSettings(report);
        WireControls();
        // The renderer needs the panel's first laid-out size, so building it waits for Loaded.
        Root.Loaded += OnRootLoaded;
        // Each size change of the swap-chain panel posts a renderer resize.
        SwapPanel.SizeChanged += OnViewportSizeChanged;

        // PreviewKeyDown exposes the Space-bar key-down edge but deliberately
        // sits before focused template buttons, preventing OK/Cancel or checkbox
        // activation from seeing the same Space and firing a second shell command.
        Root.AddHandler(UIElement.PreviewKeyDownEvent, new KeyEventHandler(OnKeyDown), true);
        // WinUI raises DragOver and Drop only on an element that allows drops; without this no
        // file dropped on the window ever reaches OnDrop.
        Root.AllowDrop = true;
        Root.DragOver += OnDragOver;
        Root.Drop += OnDrop;
        WirePointerInput();
        SwapPanel.CompositionScaleChanged += OnCompositionScaleChanged;
        HelpOverlay.Closed += OnHelpOverlayClosed;
        QualityPanel.Changed += OnImageQualityChanged;
        QualityPanel.DropDownClosed += OnImageQualityDropDownClosed;
        QualityPanel.SaveToFileRequested += OnImageQualitySaveToFileRequested;
        TitleBar.MenuPinChanged += OnMenuPinChanged;
        Chrome.PropertyChanged += OnChromePropertyChanged;
        // Closing is hooked last, after every other handler is attached.
        AppWindow.Closing += OnAppWindowClosing;
    }

    public WindowChromeController Chrome { get; }

    /// <summary>Stores the compact title-bar pin and saves it with other view preferences.</summary>
    private void OnMenuPinChanged(object? sender, MenuPinChangedEventArgs e)
    {
        // The pin state goes into the shared viewer state before the save request reads it.
        _viewerState.IsToolBarPinned = e.IsPinned;
        RequestViewPreferenceSave();
    }

    // The DPI scale of the whole window (WinUI 3 reports 0 before the first layout pass).
    private float ScaleFactor => SwapPanel.CompositionScaleX > 0 ? SwapPanel.CompositionScaleX : 1f;

    /// <summary>Routes menu and toolbar widgets to this window's state and command handlers.</summary>
    private void WireControls()
    {
        // Menu bar, viewport menu and viewer host share one _viewerState and route their commands
        // to this window through the command interfaces it implements.
        TitleBar.Chrome = Chrome;
        TitleBar.ViewModel = ViewModel;
        ViewerHost.Commands = this;
        ViewerHost.State = _viewerState;
        ViewerHost.FilingCommands = this;
        ViewerHost.FolderListCommands = this;
        ViewerHost.UpdateNotice = _updateNotice;
        ViewerHost.UpscaleNotice = _upscaleNotice;
        // Asking to view a finished upscale opens that path through BeginOpen.
        _upscaleNotice.ViewRequested += OnUpscaleViewRequested;
        // The filing slots are shown as restored from the settings.
        ViewerHost.ApplyFilingSlots(_settings.Filing);
        MenuBar.Commands = this;
        MenuBar.ShellCommands = this;
        MenuBar.State = _viewerState;
        MenuBar.Shell = _shellState;
        ViewportMenu.Commands = this;
        ViewportMenu.ShellCommands = this;
        ViewportMenu.State = _viewerState;
        InitializeImageQualityLauncher();
        // Each cancel from the job list goes to OnBatchCancelRequested, which tries the upscale,
        // recompress and translate lanes in that order.
        UpscaleQueue.CancelRequested += OnBatchCancelRequested;

        // Sets the title row once for the starting windowed or full-screen state.
        ApplyTitleBarPlacement();
        // Later shell state changes reach OnShellStateChanged.
        _shellState.PropertyChanged += OnShellStateChanged;
    }

    /// <summary>Builds the renderer after WinUI supplies the initial client size.</summary>
    private void OnRootLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire more than once for an element; a loop that already exists means the
        // renderer was built, so a repeat does nothing.
        if (_loop is not null) return;
        // Size is in device-independent pixels and DPI is ScaleFactor times 96; at a 1.5
        // composition scale the backend gets 144 DPI.
        var backend = new Win2DRenderBackend(
            (float)SwapPanel.ActualWidth, (float)SwapPanel.ActualHeight, ScaleFactor * 96f);
        var filter = new FilterPolicy();
        backend.Filter = filter;
        _filter = filter;
        _backend = backend;
        // Attaches the backend's first swap chain; later replacements arrive through
        // SwapChainChanged.
        SwapPanel.SwapChain = backend.SwapChain;
        backend.SwapChainChanged += OnSwapChainChanged;
        // The loop reports status, render failures and the first painted page through these
        // callbacks on the UI dispatcher.
        _loop = new RenderLoop(backend, _dispatcher, OnStatus, OnRenderFailure, OnFirstPagePainted);
        _loop.Start();
        // Posted after Start so the running loop picks up the panel's current geometry.
        PostResize();
        ApplyStartupPreferences();
        // Focus on Root lets the window-wide PreviewKeyDown handler receive keys straight away.
        Root.Focus(FocusState.Programmatic);
        // The undo log, startup open, saved comparison, update check and crash feedback all start
        // here, after the renderer exists.
        BeginRestoreUndoLog();
        BeginStartupOpen();
        BeginRestorePendingUpscaleComparison();
        BeginUpdateCheck();
        OfferCrashFeedback();
    }
    private void OnSwapChainChanged(object? sender, EventArgs e)
    {
        // Copied to a local so the posted lambda uses the backend that raised the event.
        var backend = _backend;
        if (backend is null) return;
        // XAML properties must be set on the UI thread; posting does this whatever thread raised
        // the event.
        _dispatcher.Post(() => SwapPanel.SwapChain = backend.SwapChain);
    }

    /// <summary>Puts the title row into normal flow or lets the viewer cover the window.</summary>
    private void ApplyTitleBarPlacement()
    {
        // In full screen the title row collapses to NoTitleBarRow, and the title bar spans both
        // rows, aligned to the top, so it floats over the viewer instead of taking its own row.
        var fullScreen = Chrome.IsFullScreen;
        TitleBarRow.Height = fullScreen ? NoTitleBarRow : GridLength.Auto;
        Grid.SetRowSpan(TitleBar, fullScreen ? 2 : 1);
        TitleBar.VerticalAlignment = fullScreen ? VerticalAlignment.Top : VerticalAlignment.Stretch;
    }

    /// <summary>Refreshes the REAL presentation geometry after WinUI resizes the surface.</summary>
    private void OnViewportSizeChanged(object sender, SizeChangedEventArgs e) => PostResize();

    /// <summary>Re-reads client bounds when the window moves to a different-DPI monitor.</summary>
    private void OnCompositionScaleChanged(SwapChainPanel sender, object args) => PostResize();

    /// <summary>Loads the original and the upscaled result into the half-split comparison overlay.</summary>
    private async Task ShowUpscaleComparisonOverlayAsync(string originalPath, string resultPath, string modelId)
    {
        // Each call takes a new version number; a load whose number is no longer current is
        // treated as stale and dropped.
        var loadVersion = BeginComparisonLoad();
        DiagnosticLog.Write("upscale-comparison-load-start",
            $"version={loadVersion} original={Path.GetFileName(originalPath)} result={Path.GetFileName(resultPath)}");
        // Archive originals and zip results are not compared; the overlay is hidden instead.
        if (IsArchiveBook(originalPath) || IsZipArchive(resultPath))
        {
            DiagnosticLog.Write("upscale-comparison-load-skipped",
                $"version={loadVersion} reason=archive original={Path.GetFileName(originalPath)} result={Path.GetFileName(resultPath)}");
            HideUpscaleComparisonOverlay();
            return;
        }

        try
        {
            // The decision panel is shown before the slow load, so it is already visible when the
            // images arrive.
            ShowComparisonDecisionPanel(true);
            // Resumes on the UI thread, which the label and focus updates below need.
            var loaded = await LoadComparisonSurfaceAsync(originalPath, resultPath, loadVersion).ConfigureAwait(true);
            // No surface means a newer comparison load began meanwhile; this one is logged and
            // left without touching the labels.
            if (loaded is not { } surface)
            {
                DiagnosticLog.Write("upscale-comparison-load-stale",
                    $"version={loadVersion} currentVersion={ComparisonLoadVersion} result={Path.GetFileName(resultPath)}");
                return;
            }

            // The original's label gives its pixel width and height, for example 1200×1800.
            UpscaleOriginalLabel.Text = $"원본 {surface.LeftWidth}×{surface.LeftHeight}";
            UpscaleResultLabel.Text = UpscaleResultCaption.ForImage(modelId, surface.RightWidth, surface.RightHeight);
            FocusPreferredUpscaleDecisionButton();
            DiagnosticLog.Write("upscale-comparison-load-complete",
                $"version={loadVersion} originalSize={surface.LeftWidth}x{surface.LeftHeight} result={Path.GetFileName(resultPath)} resultSize={surface.RightWidth}x{surface.RightHeight} overlay={UpscaleCompareOverlay.Visibility}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or COMException)
        {
            // Only IO, access, argument and COM failures are caught here; any other exception
            // leaves the method.
            DiagnosticLog.Write("upscale-comparison-load-failed", "type=" + ex.GetType().Name + " message=" + ex.Message);
            HideUpscaleComparisonOverlay();
            Notify("반분할 비교 화면을 만들지 못했습니다: " + ex.Message);
        }
    }

    private static bool IsArchiveBook(string path) => UpscaleArchivePlacement.IsArchive(path);

    private static bool IsZipArchive(string path) => UpscaleArchivePlacement.IsZip(path);

    /// <summary>Keeps a single-image upscale in the source image's own format family.</summary>
    private static string OutputFormatFor(string sourcePath) => Path.GetExtension(sourcePath).ToLowerInvariant() switch
    {
        ".jpg" or ".jpeg" => "jpg",
        ".webp" => "webp",
        _ => "png",
    };

    /// <summary>Allows in-place replacement only when the result keeps the original's format.</summary>
    private static bool CanReplaceImageInPlace(string originalPath, string outputFormat) =>
        (Path.GetExtension(originalPath).ToLowerInvariant(), outputFormat) switch
        {
            (".png", "png") => true,
            (".jpg" or ".jpeg", "jpg") => true,
            (".webp", "webp") => true,
            _ => false,
        };

    /// <summary>Collects work directories that running jobs or pending comparisons still need.</summary>
    private HashSet<string> UpscaleDirectoriesInUse()
    {
        // A copy of the running jobs' directories, so the set returned can change without touching
        // the field.
        var keep = new HashSet<string>(_upscaleWorkDirectoriesInUse, StringComparer.OrdinalIgnoreCase);
        var comparison = _upscaleComparison;
        if (comparison is not null)
        {
            // The directory holding each result of the comparison now open is kept.
            foreach (var result in comparison.Results) Keep(result.Path);
        }

        // A comparison saved in settings for a later session also keeps its directories.
        var pending = _settings.Upscale.PendingComparison;
        if (pending is not null)
        {
            foreach (var result in pending.Results) Keep(result.Path);
        }

        return keep;

        // A path with no directory part adds nothing to the set.
        void Keep(string? path)
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory)) keep.Add(directory);
        }
    }

    private void OnUpscaleViewRequested(object? sender, UpscaleViewRequestedEventArgs e)
    {
        DiagnosticLog.Write("upscale-background-view", "file=" + Path.GetFileName(e.Path));
        // The finished result is opened as an internal request.
        BeginOpen(e.Path, OpenOrigin.Internal, true);
    }

    /// <summary>Queues a background upscale whose result replaces the displayed image or book.</summary>
    private void EnqueueBackgroundUpscale(string displayedPath, UpscaleDialogChoice choice)
    {
        // Zero or several models are refused; a background job runs exactly one.
        if (choice.ModelIds.Count != 1)
        {
            Notify("백그라운드 자동 반영은 모델을 하나만 선택해야 합니다.");
            return;
        }

        var wholeArchive = choice.Target == UpscaleTarget.WholeArchive;
        // A whole-archive job works on the open book, or on the displayed path when no book is
        // open.
        var sourcePath = wholeArchive ? _currentBookPath ?? displayedPath : displayedPath;
        // A single page inside an archive cannot be replaced in place, so only whole-archive jobs
        // accept archive sources.
        if (!wholeArchive && IsArchiveBook(sourcePath))
        {
            Notify("책 안의 한 페이지만 자동 교체할 수 없습니다. 책 전체를 선택해 주세요.");
            return;
        }

        // A single image keeps its format family: photo.jpeg gives "jpg", while any extension
        // outside jpg, jpeg and webp gives "png".
        var outputFormat = wholeArchive ? choice.Options.OutputFormat : OutputFormatFor(sourcePath);
        // Refuses formats that would change on output: scan.bmp maps to "png", and (".bmp", "png")
        // is not an allowed pair.
        if (!wholeArchive && !CanReplaceImageInPlace(sourcePath, outputFormat))
        {
            Notify("이 파일 형식은 백그라운드 자동 반영을 지원하지 않습니다.");
            return;
        }

        // A batch already running in another lane blocks this one; the gate supplies the message
        // shown.
        var blocked = BatchLaneGate.BlockedReason(CurrentBatchLane, BatchLane.Upscale);
        if (blocked is not null)
        {
            Notify(blocked);
            return;
        }

        // The full path makes relative and absolute spellings of one file match; with the
        // case-insensitive map, C:\A.png and c:\a.png are one job.
        var identity = Path.GetFullPath(sourcePath);
        if (_backgroundUpscaleByPath.ContainsKey(identity))
        {
            Toast.PostBriefFade("이미 대기 중입니다.");
            return;
        }

        // Interlocked.Increment hands out a new id on each call, which the job list and cancels
        // use to find this job.
        var id = Interlocked.Increment(ref _nextBatchJobId);
        var job = new BackgroundUpscaleJob(
            id, sourcePath, wholeArchive, choice.Engine, choice.Endpoint, choice.ApiKey, choice.ModelIds[0],
            choice.Options with { ModelId = choice.ModelIds[0], OutputFormat = outputFormat });
        _backgroundUpscaleJobs.Enqueue(job);
        _backgroundUpscaleByPath.Add(identity, job);
        UpscaleQueue.Add(id, sourcePath, job.ModelId);
        Notify("AI 업스케일 대기열에 추가했습니다: " + Path.GetFileName(sourcePath));
        // With a loop already running, its TryDequeue picks up this job; otherwise a new loop is
        // started and not awaited.
        if (!_backgroundUpscaleRunning)
        {
            _ = ObserveBackgroundUpscaleQueueAsync();
        }
    }

    /// <summary>Runs queued background upscales one at a time until the queue is empty.</summary>
    private async Task ObserveBackgroundUpscaleQueueAsync()
    {
        // Set before the first await, so a second enqueue in the same turn sees a loop running and
        // starts no other.
        _backgroundUpscaleRunning = true;
        try
        {
            while (_backgroundUpscaleJobs.TryDequeue(out var next))
            {
                // Disposed after its run, whatever the outcome.
                using var job = next;
                try
                {
                    // The linked token trips when either this job is cancelled or the window
                    // begins closing.
                    using var linked = job.CreateLinkedCancellation(_closing.Token);
                    await RunBackgroundUpscaleAsync(job, linked.Token).ConfigureAwait(true);
                }
                catch (OperationCanceledException) when (job.IsCancellationRequested && !_closing.IsCancellationRequested)
                {
                    UpscaleQueue.Update(job.Id, "취소됨", 0d, true);
                    DiagnosticLog.Write("upscale-background-canceled", "file=" + Path.GetFileName(job.OriginalPath));
                }
                finally
                {
                    // Unmaps the job's path whatever the outcome, so the file can be queued again.
                    RemoveBackgroundUpscaleIdentity(job);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (COMException) when (_closing.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // An unexpected failure ends this loop; any jobs still queued are picked up by the
            // restart in finally.
            DiagnosticLog.Write("upscale-background-loop-failed", "type=" + ex.GetType().Name + " message=" + ex.Message);
            Notify("백그라운드 AI 업스케일을 계속하지 못했습니다: " + ex.Message);
        }
        finally
        {
            _backgroundUpscaleRunning = false;
            if (_closing.IsCancellationRequested)
            {
                // On shutdown, queued jobs are disposed and unmapped without ever running.
                while (_backgroundUpscaleJobs.TryDequeue(out var leftover))
                {
                    using (leftover)
                    {
                        RemoveBackgroundUpscaleIdentity(leftover);
                    }
                }
            }

            // Restarts only when jobs remain and the window is not closing, as after an unexpected
            // failure above.
            if (_backgroundUpscaleJobs.Count > 0 && !_closing.IsCancellationRequested)
            {
                _ = ObserveBackgroundUpscaleQueueAsync();
            }
        }
    }

    private void OnBatchCancelRequested(object? sender, UpscaleCancelRequestedEventArgs e)
    {
        // The first lane that owns the id takes the cancel and the rest are not tried.
        if (TryCancelBackgroundUpscale(e.JobId) || TryCancelQueuedRecompress(e.JobId) || TryCancelQueuedTranslate(e.JobId))
        {
            return;
        }

        // An id no lane knows, such as a finished job, only has its row removed from the list.
        UpscaleQueue.Remove(e.JobId);
    }

    private bool TryCancelBackgroundUpscale(long jobId)
    {
        // A linear search by id; only jobs still in the path map, queued or running, can be found.
        var job = _backgroundUpscaleByPath.Values.FirstOrDefault(candidate => candidate.Id == jobId);
        if (job is null) return false;
        UpscaleQueue.Update(job.Id, "취소 중…", 0d, false);
        job.Cancel();
        // The path is unmapped at once, so the same file can be queued again before the cancelled
        // job leaves the queue.
        RemoveBackgroundUpscaleIdentity(job);
        return true;
    }

    private void RemoveBackgroundUpscaleIdentity(BackgroundUpscaleJob job)
    {
        var identity = Path.GetFullPath(job.OriginalPath);
        // Removes only an entry that belongs to this job: if job 7 for a.png was cancelled and job
        // 9 queued for a.png later, job 7's cleanup leaves job 9's entry.
        if (_backgroundUpscaleByPath.TryGetValue(identity, out var current) && current.Id == job.Id)
        {
            _backgroundUpscaleByPath.Remove(identity);
        }
    }

    /// <summary>Creates a private work directory for one job and deletes it afterwards.</summary>
    private async Task RunBackgroundUpscaleAsync(BackgroundUpscaleJob job, CancellationToken cancellationToken)
    {
        UpscaleQueue.Update(job.Id, "처리 중 · " + job.ModelId, 0d, false);
        _upscaleNotice.Begin(job.OriginalPath);
        // The work root comes from the upscale settings.
        var root = UpscalePaths.ResolveRoot(_settings.Upscale.WorkRoot);
        // The directory is created on the thread pool; a token cancelled before the task starts
        // skips it.
        var (created, workDirectory, error) = await Task.Run(() =>
        {
            var ok = UpscalePaths.TryCreateWorkDirectory(root, out var directory, out var detail);
            return (ok, directory, detail);
        }, cancellationToken).ConfigureAwait(true);
        // Without a work directory the row is marked finished with the error and nothing runs.
        if (!created)
        {
            UpscaleQueue.Update(job.Id, "실패 · " + error, 0d, true);
            _upscaleNotice.Fail(error ?? "작업 폴더를 만들 수 없습니다.");
            DiagnosticLog.Write("upscale-background-workroot-failed", "root=" + root + " detail=" + error);
            return;
        }

        // Listed so UpscaleDirectoriesInUse keeps this directory while the job runs.
        _upscaleWorkDirectoriesInUse.Add(workDirectory);
        try
        {
            await RunBackgroundUpscaleInAsync(job, workDirectory, cancellationToken).ConfigureAwait(true);
        }
        finally
        {
            _upscaleWorkDirectoriesInUse.Remove(workDirectory);
            // Deletion runs in the background with CancellationToken.None, so shutdown does not
            // skip it, and is not awaited.
            _ = Task.Run(() => UpscalePaths.TryDeleteWorkDirectory(workDirectory, root), CancellationToken.None);
        }
    }

    /// <summary>Upscales the job's source, then places the result beside the original.</summary>
    private async Task RunBackgroundUpscaleInAsync(BackgroundUpscaleJob job, string workDirectory, CancellationToken cancellationToken)
    {
        // The engine writes its result inside the job's work directory, not beside the original.
        var outputPath = UpscalePaths.ResultPath(workDirectory, job.IsArchive, job.Options.OutputFormat, job.ModelId);
        var engine = UpscaleEngineFactory.Create(job.Engine, UpscaleHttp, job.Endpoint, job.ApiKey);
        // Progress<T> posts callbacks to the context it was created on; this method runs on the UI
        // thread, so the list and notice update there.
        var progress = new Progress<UpscaleProgress>(update =>
        {
            UpscaleQueue.Update(job.Id,
                string.IsNullOrWhiteSpace(update.Message) ? "처리 중 · " + job.ModelId : update.Message,
                update.Percent, false);
            _upscaleNotice.Report(update.Percent, update.CompletedItems, update.TotalItems);
        });
        DiagnosticLog.Write("upscale-background-start", "file=" + Path.GetFileName(job.OriginalPath) + " model=" + job.ModelId);

        var result = job.IsArchive
            ? await engine.UpscaleArchiveAsync(job.OriginalPath, outputPath, job.Options, cancellationToken, progress).ConfigureAwait(true)
            : await engine.UpscaleImageAsync(job.OriginalPath, outputPath, job.Options, cancellationToken, progress).ConfigureAwait(true);
        // For the local engine the outcome is recorded against the model id.
        if (job.Engine == UpscaleEngineKind.Local)
        {
            RememberLocalModelSupport([(job.ModelId, result)]);
        }

        if (!result.IsSuccess)
        {
            // A failure that came with a cancel request is shown as cancelled, not failed.
            if (cancellationToken.IsCancellationRequested)
            {
                UpscaleQueue.Update(job.Id, "취소됨", 0d, true);
                _upscaleNotice.Clear();
                return;
            }

            UpscaleQueue.Update(job.Id, $"실패 · {result.Error}: {result.Detail}", 0d, true);
            _upscaleNotice.Fail(result.Detail);
            DiagnosticLog.Write("upscale-background-failed",
                $"file={Path.GetFileName(job.OriginalPath)} error={result.Error} detail={result.Detail}");
            return;
        }

        UpscaleQueue.Update(job.Id, "결과 파일을 놓는 중…", 100d, false);
        // Placing the result runs on the thread pool: archives go through
        // UpscaleArchivePlacement.Place, single images through UpscaleReplacement.Apply.
        var placed = await Task.Run(() => job.IsArchive
            ? UpscaleArchivePlacement.Place(job.OriginalPath, result.OutputPath)
            : UpscaleReplacement.Apply(job.OriginalPath, result.OutputPath), cancellationToken).ConfigureAwait(true);
        if (!placed.IsSuccess)
        {
            UpscaleQueue.Update(job.Id, $"적용 실패 · {placed.Error}: {placed.Detail}", 100d, true);
            _upscaleNotice.Fail(placed.Detail);
            DiagnosticLog.Write("upscale-background-apply-failed",
                $"file={Path.GetFileName(job.OriginalPath)} error={placed.Error} detail={placed.Detail}");
            return;
        }

        UpscaleQueue.Update(job.Id, "완료 · " + Path.GetFileName(placed.FinalPath) + " (원본은 그대로)", 100d, true);
        _upscaleNotice.Complete(placed.FinalPath);
        DiagnosticLog.Write("upscale-background-complete",
            "file=" + Path.GetFileName(job.OriginalPath) + " result=" + Path.GetFileName(placed.FinalPath));
        // A new file now sits in the folder, so cached neighbors are dropped and the open book's
        // neighbors are reloaded without awaiting.
        InvalidateNeighbors();
        var currentBook = _currentBookPath;
        if (currentBook is not null)
        {
            RefreshNeighborsAsync(currentBook);
        }
    }
}
