namespace XView.App.Rendering;

using System.Diagnostics;
using XView.Abstractions;
using XView.Core.Raster;
using XView.Render.Backend;
using XView.Render.Frames;
using XView.Render.Layout;
using XView.Render.Viewport;

/// <summary>the scheduled raster document owned by the render slot</summary>
/// <remarks>
/// the held screen stays up until the new document has pixels, so opening a large image does not show
/// as a flash of empty window. a failure to open and the work in hand are two different kinds of
/// empty, and only the second one waits.
/// </remarks>
internal sealed class RasterStage : IRenderStage
{
    private readonly IRenderBackend _backend;
    private readonly RasterTileStore _store;
    private readonly Lock _gate = new();
    private readonly List<Task> _closing = [];
    private readonly long _maxReadBytes;
    private readonly long _overviewBytes;
    private readonly Action _signal;
    private readonly Action _onFirstFrame;
    private readonly Action<Exception> _onFailure;
    private readonly FramePacer _pacer = new();

    // a read that has been on disc for this long will not hold up the first paint any longer
    private static readonly TimeSpan FirstRegionDeadline = TimeSpan.FromSeconds(2);

    private RasterView? _view;
    private RasterTile? _tile;
    private RasterTile? _overview;
    private RasterPyramid? _seenLevels;
    private bool _overviewSettled;

    private Task? _reading;
    private RasterError _error;
    private RasterRegionPlan _failedPlan;
    private bool _hasFailedPlan;
    private bool _refining;

    private bool _presentedOnce;
    private bool _waitingBehindHeldFrame;
    private long _armedAt;
    private int _closedCount;
    private float _dipWidth;
    private float _dipHeight;
    private float _dpiScale;

    private RasterView? _readyView;
    private RasterReadResult _readyResult;
    private RasterRegionPlan _readyPlan;
    private bool _readyIsOverview;
    private bool _hasReady;
    private DecodePreview _readyPreview;
    private DecodePreview _preview;

    public RasterStage(IRenderBackend backend, long textureBudgetBytes, Action signal, Action onFirstFrame, Action<Exception> onFailure, long tileCacheBytes = RasterTileStore.DefaultBudgetBytes)
    {
        ArgumentNullException.ThrowIfNull(backend);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(textureBudgetBytes);
        ArgumentNullException.ThrowIfNull(signal);
        ArgumentNullException.ThrowIfNull(onFirstFrame);
        ArgumentNullException.ThrowIfNull(onFailure);
        _backend = backend;
        _store = new RasterTileStore(tileCacheBytes);
        // The overview gets an eighth of the texture budget, capped by the planner's own limit.
        // For example, a 256 MiB budget gives 32 MiB to the overview unless MaxOverviewBytes is
        // lower.
        _overviewBytes = Math.Min(textureBudgetBytes / 8, RasterRegionPlanner.MaxOverviewBytes);
        // Detail reads get what the overview leaves, again capped, and never less than 1 byte so
        // the planner always sees a positive limit. With a 256 MiB budget that is up to 224 MiB.
        _maxReadBytes = Math.Max(1, Math.Min(textureBudgetBytes - _overviewBytes, RasterRegionPlanner.MaxReadBytes));
        _signal = signal;
        _onFirstFrame = onFirstFrame;
        _onFailure = onFailure;
    }

    public bool HasContent => _view is not null;
    /// <summary>
    /// A scheduled document with nothing installed and no error is an open still in progress, not a
    /// failed one.
    /// </summary>
    public bool IsSwapPending => _view is not null && !HasPixels && _error == RasterError.None;
    private bool HasPixels => _tile is not null || _overview is not null;
    /// <summary>
    /// The count is raised on thread-pool continuations in CloseAsync, so it is read with a
    /// barrier.
    /// </summary>
    public int ClosedCount => Volatile.Read(in _closedCount);
    public int CachedTileCount => _store.Count;
    public long CachedTileBytes => _store.BytesUsed;

    /// <remarks>the window stays up on what it had; only the content being opened is down meanwhile</remarks>
    public void Schedule(RasterView ownedView, bool screenIsHeld)
    {
        ArgumentNullException.ThrowIfNull(ownedView);
        // The previous view is retired and its tiles and untaken hand-off are released before the
        // new view takes the slot.
        TakeDown();
        _view = ownedView;
        _error = RasterError.None;
        _presentedOnce = false;
        _waitingBehindHeldFrame = screenIsHeld;
        // The first-region deadline is measured from this moment.
        _armedAt = Stopwatch.GetTimestamp();
        _pacer.Restart();
    }

    public void Apply(in RenderCommand command)
    {
        switch (command.Kind)
        {
            case RenderCommandKind.SurrenderBook:
            case RenderCommandKind.CloseBook:
                TakeDown();
                return;
            default:
                if (_view is { } view)
                {
                    RasterCommandApplier.Apply(view, command);
                }

                return;
        }
    }

    public FrameOutcome Draw(in FrameSurface surface, in FrameAppearance appearance)
    {
        if (_view is not { } view)
        {
            return FrameOutcome.Idle;
        }

        UpdateViewport(view, surface);
        TakeUploaded(view);

        var pending = EnsureRead(view, surface);
        // Whether anything is still being read is kept for the status bar's reading flag.
        _refining = pending > 0;

        // while the held screen is still up and the new document has no pixels yet, nothing is drawn,
        // so the held frame stays on screen until the first region arrives or the deadline passes.
        if (!HasPixels && _error == RasterError.None && IsWaitingBehindHeldFrame())
        {
            // A backoff for one pending step keeps frames coming until a region lands or the
            // deadline passes.
            return new FrameOutcome(Presented: false, PaintedContent: false, NeedsAnotherFrame: true, _pacer.NextBackoff(1));
        }

        // This is taken before painting, so a frame showing only the error placeholder reports no
        // content.
        var hadContent = HasPixels;
        Paint(view, surface, appearance);

        if (!_presentedOnce)
        {
            // This runs once per scheduled view, even when the first frame shows only the
            // placeholder or nothing.
            _presentedOnce = true;
            _waitingBehindHeldFrame = false;
            _onFirstFrame();
        }

        // Only a positive backoff asks for another frame.
        var backoff = _pacer.NextBackoff(pending);
        return new FrameOutcome(Presented: true, hadContent, NeedsAnotherFrame: backoff > 0, backoff);
    }

    public void Publish(FrameStatusPublisher publisher, bool isDeviceLost, double frameMilliseconds)
    {
        ArgumentNullException.ThrowIfNull(publisher);

        if (_view is not { } view)
        {
            publisher.Publish(FrameStatus.Empty with { IsDeviceLost = isDeviceLost });
            return;
        }

        // A raster document is a single page, so the page index, page count, mode and direction
        // are fixed. Preview steps are reported only while something is on screen.
        var status = new FrameStatus(
            view.Title,
            CurrentIndex: 0,
            PageCount: 0,
            Mode: ViewModeKind.Single,
            Fit: view.Viewport.FitMode,
            Direction: ReadingDirection.LeftToRight,
            ZoomPercent: FrameStatusPublisher.ZoomPercentOf(view.Viewport.Transform.Zoom, view.Viewport.DpiScale),
            FrameMilliseconds: frameMilliseconds,
            IsDeviceLost: isDeviceLost)
        {
            IsRaster = true,
            IsReading = _refining && _error == RasterError.None,
            PreviewStep = HasPixels ? _preview.Step : 0,
            PreviewTotal = HasPixels ? _preview.TotalSteps : 0,
            IsSwapPending = IsSwapPending,
            IsUnreadable = _error != RasterError.None,
            PageWidth = view.FullSize.Width,
            PageHeight = view.FullSize.Height,
        };

        publisher.Publish(status);
    }

    /// <summary>releases the textures of a retired surface</summary>
    public void DropTextures()
    {
        _tile?.Dispose();
        _tile = null;

        _overview?.Dispose();
        _overview = null;
        // The new device has no overview, so it is planned again. A plan that failed on the old
        // device may be tried once more. The view and its known levels are kept.
        _overviewSettled = false;
        _hasFailedPlan = false;
        _preview = default;

        _store.Clear();
    }

    /// <summary>asks for a frame so the reads lost with the device are planned again</summary>
    public void OnDeviceRecovered() => _signal();

    /// <summary>
    /// invoked on the render thread before the next arm waits on the display one more time. the raster
    /// store is taken and cleared on that thread already, so there is nothing here to flush.
    /// </summary>
    public void ReleaseDeferredWork() { }

    public async Task ShutdownAsync()
    {
        // The current view is retired first, so its close is in the list before it is copied.
        TakeDown();

        Task[] closes;
        lock (_gate)
        {
            // The list is copied under the gate so a Retire on another thread cannot change it
            // while the closes are awaited.
            closes = [.. _closing];
            _closing.Clear();
        }

        await Task.WhenAll(closes).ConfigureAwait(true);
    }

    private void TakeDown()
    {
        _tile?.Dispose();
        _tile = null;

        _overview?.Dispose();
        _overview = null;
        _overviewSettled = false;

        _store.Clear();
        _seenLevels = null;

        // An untaken result is dropped here and its pixels released. A read still in flight for
        // the retired view is rejected later in TakeUploaded by view identity.
        DiscardReady();

        var retired = _view;
        _view = null;
        _error = RasterError.None;
        _hasFailedPlan = false;
        _refining = false;
        _preview = default;
        _presentedOnce = false;
        _waitingBehindHeldFrame = false;
        _reading = null;
        // NaN equals nothing, so the next UpdateViewport recomputes the zoom limits even when the
        // surface size is unchanged.
        _dipWidth = float.NaN;

        if (retired is not null)
        {
            Retire(retired);
        }
    }

    public void Retire(RasterView ownedView)
    {
        ArgumentNullException.ThrowIfNull(ownedView);

        // A view that is already closed is not closed a second time.
        if (ownedView.IsClosed)
        {
            return;
        }

        var close = CloseAsync(ownedView);
        lock (_gate)
        {
            // Finished closes are pruned so the list holds only those still pending.
            for (var index = _closing.Count - 1; index >= 0; index--)
            {
                if (_closing[index].IsCompleted)
                {
                    _closing.RemoveAt(index);
                }
            }

            _closing.Add(close);
        }
    }

    private async Task CloseAsync(RasterView ownedView)
    {
        try
        {
            await ownedView.DisposeAsync().ConfigureAwait(false);
            // Only a close that succeeds is counted. A failing one goes to the failure callback
            // instead.
            Interlocked.Increment(ref _closedCount);
        }
        catch (Exception exception)
        {
            _onFailure(exception);
        }
    }

    /// <remarks>
    /// one image can be far larger than the viewport, so the minimum zoom is derived from where the
    /// **whole page** fits rather than its width alone: half of that fit, and never more than 0.02.
    /// </remarks>
    private void UpdateViewport(RasterView view, FrameSurface surface)
    {
        // The viewport is set on every frame. The zoom limits are recomputed only when the size or
        // DPI changes.
        view.Viewport.SetViewport(surface.DipWidth, surface.DipHeight, surface.DpiScale);

        if (surface.DipWidth == _dipWidth && surface.DipHeight == _dipHeight && surface.DpiScale == _dpiScale)
        {
            return;
        }

        _dipWidth = surface.DipWidth;
        _dipHeight = surface.DipHeight;
        _dpiScale = surface.DpiScale;

        // For a 1000×800 surface and a 20000×10000 image this is min(0.05, 0.08) = 0.05, and half
        // of it is 0.025. The Max(1, …) keeps an empty image from dividing by zero.
        var wholePage = MathF.Min(
            surface.DipWidth / MathF.Max(1, view.FullSize.Width),
            surface.DipHeight / MathF.Max(1, view.FullSize.Height));
        var minimum = MathF.Min(ViewportMath.DefaultMinZoom, wholePage * 0.5f);
        // float.Epsilon keeps the lower limit positive when the image dwarfs the surface.
        view.Viewport.SetZoomLimits(MathF.Max(minimum, float.Epsilon), ViewportMath.DefaultMaxZoom);
    }

    // ------------------------------------------------------------------ the decode thread's hand-off

    private void TakeUploaded(RasterView view)
    {
        RasterReadResult result;
        RasterView? resultView;
        RasterRegionPlan plan;
        bool isOverview;
        DecodePreview preview;
        PixelBuffer? pixels;

        // The hand-off is copied and cleared in one step, because Offer may replace it from
        // another thread.
        lock (_gate)
        {
            if (!_hasReady)
            {
                return;
            }

            _hasReady = false;
            result = _readyResult;
            resultView = _readyView;
            plan = _readyPlan;
            isOverview = _readyIsOverview;
            preview = _readyPreview;
            _readyResult = default;
            _readyView = null;
            _readyPreview = default;
        }

        // From here the pixels belong to this method and are disposed on every path after Install.
        // The backend therefore has to be done with the buffer once Upload returns.
        pixels = result.Pixels;
        try
        {
            // A result for a view that has since been retired is dropped. Its pixels are still
            // released below.
            if (!ReferenceEquals(resultView, view))
            {
                return;
            }

            if (!result.IsSuccess)
            {
                // a failed preview step is not a failure of the document and has to keep what is there
                if (preview.Step > 0)
                {
                    return;
                }

                _error = result.Error;
                // Recording the failed plan stops EnsureRead from issuing the same read on every
                // frame.
                _failedPlan = plan;
                _hasFailedPlan = true;

                if (isOverview)
                {
                    // A failed overview is settled so it is not planned again on every frame.
                    _overviewSettled = true;
                }

                return;
            }

            // the full answer arrived, so an unreadable preview step before it is stale news
            if (preview.Step == 0)
            {
                _error = RasterError.None;
                _hasFailedPlan = false;
            }

            Install(view, pixels!, result, plan, isOverview, preview);
        }
        finally
        {
            pixels?.Dispose();
        }
    }

    private void Install(RasterView view, PixelBuffer pixels, RasterReadResult result, RasterRegionPlan plan, bool isOverview, DecodePreview preview)
    {
        var isPreview = preview.Step > 0;
        // A final answer without pixels ends the overview attempt. A preview leaves it open for
        // the full answer.
        if (pixels is null)
        {
            if (isOverview && !isPreview)
            {
                _overviewSettled = true;
            }

            return;
        }

        var texture = _backend.Upload(pixels.AsReadOnlySpan(), pixels.Stride, pixels.Width, pixels.Height, result.IsOpaque);
        if (texture is null)
        {
            // No texture was made. A final overview is still settled so it is not re-planned
            // endlessly.
            if (isOverview && !isPreview)
            {
                _overviewSettled = true;
            }

            return;
        }

        var next = new RasterTile(texture, plan.LevelIndex, result.Region, result.Level, view.FullSize, isPreview);
        _preview = preview;

        if (isOverview)
        {
            var previous = _overview;
            _overview = next;
            // A preview leaves the flag as it was and a final answer sets it. Nothing here clears
            // it.
            _overviewSettled |= !isPreview;
            // The old overview is disposed only after the swap. An overview never goes into the
            // store.
            previous?.Dispose();
            return;
        }

        var superseded = _tile;
        _tile = next;
        // The store keeps or disposes the superseded tile. Previews, lost tiles and oversized
        // tiles are disposed.
        _store.Put(superseded);
    }

    // ------------------------------------------------------------------ scheduling

    /// <remarks>
    /// the screen being held is the caller's argument, not something read from its slots: scheduling
    /// is the only place that knows which mode is in hand and whether it is empty, and holding the
    /// frame is the only way to tell a failure to open the document apart from work in progress.
    /// </remarks>
    private bool IsWaitingBehindHeldFrame()
        => _waitingBehindHeldFrame
            && Stopwatch.GetElapsedTime(_armedAt) < FirstRegionDeadline;

    /// <returns>the number of reads in flight on entering, i.e. whether another step is still owed</returns>
    private int EnsureRead(RasterView view, FrameSurface surface)
    {
        // This runs before planning, so a kept tile decoded from levels that no longer exist
        // cannot satisfy the plan.
        ForgetCachedTilesIfLevelsChanged(view);

        var reading = _reading;
        var busy = reading is not null && !reading.IsCompleted;

        if (!busy)
        {
            // A finished read has already delivered its result through Offer.
            _reading = null;

            // The overview is read first, and only when no read is busy. Returning 1 leaves the
            // detail read for a later frame.
            if (!_overviewSettled
                && RasterRegionPlanner.TryPlanOverview(view.Levels, _backend.MaxTextureDimension, _overviewBytes, out var overview))
            {
                _reading = ReadAsync(view, overview, isOverview: true);
                return 1;
            }

            // When no overview can be planned, it is settled so planning is not tried again.
            _overviewSettled = true;
        }

        // only once a level has been chosen for what is on screen is there a region to read
        if (!RasterRegionPlanner.TryPlan(
            view.Levels,
            view.Viewport.Transform,
            surface.DipWidth,
            surface.DipHeight,
            surface.DpiScale,
            _backend.MaxTextureDimension,
            _maxReadBytes,
            out var plan))
        {
            // While a read is busy, 1 is reported so frames keep coming until it lands.
            return busy ? 1 : 0;
        }

        // what is already with us settles it. another read of the same region would decode the same page
        // a second time for no picture that differs in a single pixel.
        if (IsSatisfiedBy(_tile, plan) || IsSatisfiedBy(_overview, plan))
        {
            return busy ? 1 : 0;
        }

        // before the decoder: a region kept in the store comes back at no cost
        if (_store.TryTake(plan, out var reusable))
        {
            var superseded = _tile;
            _tile = reusable;
            // The reused tile was taken out of the store and the displaced one goes in, so each
            // tile has a single owner.
            _store.Put(superseded);
            // A tile from the store is never a preview, so the preview counter is reset.
            _preview = default;
            return busy ? 1 : 0;
        }

        // a plan that has failed once will fail again, because nothing that could change its answer has
        // changed. re-running it on every frame is how a broken kind of image turns into a hot loop.
        if (busy)
        {
            // Only one read runs at a time. A new plan waits for the current read to finish.
            return 1;
        }

        if (_hasFailedPlan && _failedPlan == plan)
        {
            return 0;
        }

        // The task is not awaited. Its result arrives through Offer, and exceptions are caught
        // inside ReadAsync.
        _reading = ReadAsync(view, plan, isOverview: false);
        return 1;
    }

    private void ForgetCachedTilesIfLevelsChanged(RasterView view)
    {
        var levels = view.Levels;
        if (ReferenceEquals(_seenLevels, levels))
        {
            return;
        }

        _seenLevels = levels;

        // a swapped reader brings other levels, and a tile decoded from the old ones no longer matches them
        _store.Clear();
    }

    private static bool IsSatisfiedBy(RasterTile? tile, RasterRegionPlan plan)
        => tile is not null && tile.CanSatisfy(plan);

    private async Task ReadAsync(RasterView view, RasterRegionPlan plan, bool isOverview)
    {
        RasterReadResult result;
        // The relay carries the same view and plan, so preview offers are matched exactly like the
        // final one.
        var progress = new RasterPreviewRelay(OnPreview, view, plan, isOverview);

        try
        {
            result = await view.Reader
                .ReadAsync(plan.LevelIndex, plan.Read, progress)
                .ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            _onFailure(exception);
            // A thrown read becomes Unreadable, so it shows as an error and its plan is recorded
            // as failed.
            result = RasterReadResult.Fail(RasterError.Unreadable, exception.Message);
        }

        // A default preview has Step 0, which marks the final answer.
        Offer(view, result, plan, isOverview, default);
    }

    private void OnPreview(RasterView view, RasterReadResult result, RasterRegionPlan plan, bool isOverview, DecodePreview preview)
    {
        Offer(view, result, plan, isOverview, preview);
    }

    /// <summary>hands a result to the render thread; one that was not taken yet is replaced and its pixels released</summary>
    private void Offer(RasterView view, RasterReadResult result, RasterRegionPlan plan, bool isOverview, DecodePreview preview)
    {
        lock (_gate)
        {
            // The latest result wins. One not yet taken is replaced and its pixels are released
            // under the gate.
            _readyResult.Pixels?.Dispose();

            _readyResult = result;
            _readyView = view;
            _readyPlan = plan;
            _readyIsOverview = isOverview;
            _readyPreview = preview;
            _hasReady = true;
        }

        // The signal is raised outside the lock.
        _signal();
    }

    private void DiscardReady()
    {
        lock (_gate)
        {
            _readyResult.Pixels?.Dispose();
            _readyResult = default;
            _readyView = null;
            _readyPreview = default;
            _hasReady = false;
        }
    }

    // ------------------------------------------------------------------ drawing

    // the overview stays on screen under the detailed tile instead of a blank rectangle
    private void Paint(RasterView view, FrameSurface surface, FrameAppearance appearance)
    {
        _backend.BeginFrame();

        if (HasPixels)
        {
            var options = new DrawOptions(ImageOrientation.Normal, appearance.Interpolation, 1f, true, appearance.Brightness);

            // The overview is drawn first, so the detailed tile lies over it.
            _overview?.Draw(_backend, view.Viewport.Transform, options);
            _tile?.Draw(_backend, view.Viewport.Transform, options);
        }
        else if (_error != RasterError.None)
        {
            // The placeholder covers the whole surface.
            var bounds = new RectF(0, 0, surface.DipWidth, surface.DipHeight);
            _backend.DrawPlaceholder(ref bounds, PlaceholderKind.Error);
        }

        _backend.EndFrame();
    }

    void IRenderStage.Apply(in RenderCommand command) => Apply(command);

    FrameOutcome IRenderStage.Draw(in FrameSurface surface, in FrameAppearance appearance) => Draw(surface, appearance);
}
