using SkiaSharp;
using XView.Abstractions;
using XView.Core.Caching;

namespace XView.Core.Pipeline;

/// <summary>
/// 한 권의 <see cref="IPageSource"/>를 렌더러가 보는 <see cref="IPageProvider"/>로 잇는다. 쪽 표, 인코딩 캐시,
/// 픽셀 캐시, 읽기·디코드 단계를 묶고, 스스로 <see cref="PageScheduler"/>의 호스트가 된다.
/// </summary>
/// <remarks>
/// <para>The UI thread only publishes windows and reads tables. Planning, reading and decoding run on the
/// scheduler's threads, and the renderer learns of new pixels through the ready ring and the wake callbacks.</para>
/// <para>소스는 이 객체가 맡는다 — <see cref="DisposeAsync"/>가 함께 닫는다.</para>
/// </remarks>
public sealed class PageProvider : IPageProvider, IPipelineHost
{
    // A size scan reads this much of a page first, and the full window once the probe misses (HeaderScanLadder).
    private const int HeaderProbeBytes = 32 * 1024;
    private const int HeaderFullBytes = 512 * 1024;
    // As in PageDecodeStage: the leading bytes offered to the registry, and how many candidates are tried.
    private const int ResolveBytes = 64;
    private const int MaxCandidates = 4;
    private const int ReadyRingCapacity = 256;
    private const int TrackerCapacity = 1024;
    private const long EncodedBudgetBytes = 128L << 20;
    private static readonly TimeSpan MetricsWindow = TimeSpan.FromSeconds(5);

    private readonly IPageSource _source;
    private readonly IDecoderRegistry _decoders;
    private readonly IBufferPool _pool;
    private readonly PageTables _tables;
    private readonly EncodedByteCache _encoded = new(EncodedBudgetBytes);
    private readonly PixelCache _cache;
    private readonly PipelineMetrics _metrics = new(TimeProvider.System, MetricsWindow);
    private readonly WastedDecodeTracker _tracker = new(TrackerCapacity);
    private readonly PageReadStage _read;
    private readonly PageDecodeStage _decode;
    private readonly WindowMailbox _mailbox = new();
    private readonly SpeculationLatch _latch = new();
    // Touched only by the plan thread.
    private readonly DecodeAheadFrontier _frontier = new();
    private readonly HeaderScanLadder _headerLadder = new(HeaderProbeBytes, HeaderFullBytes);
    private readonly PageScheduler _scheduler;
    // The scheduler reports every failed read as IoFailure; the source's own reason is kept here per page.
    private readonly SourceError[] _readErrors;
    private readonly long _speculativeByteCap;
    private readonly bool _coarserTierSavesWork;
    private readonly CancellationTokenSource _shutdown = new();
    private readonly Lock _gate = new();
    private readonly Task _prepare;
    private Action[] _wakes = [];
    private BookReadiness _readiness;
    private int _sizesRequested;
    private int _disposed;

    /// <summary>소스를 맡아 파이프라인을 세우고 곧바로 준비와 스케줄러를 시작한다.</summary>
    public PageProvider(IPageSource source, IDecoderRegistry decoders, IBufferPool pool, PageProviderOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(decoders);
        ArgumentNullException.ThrowIfNull(pool);
        options ??= new PageProviderOptions();

        _source = source;
        _decoders = decoders;
        _pool = pool;
        int count = source.Pages.Count;

        _tables = new PageTables(new PageSizeTable(count, default), new PageStateTable(count, ScaleTier.Full),
            new ReadyEventRing(ReadyRingCapacity));
        // The pixel cache leaves the pool its decode headroom.
        _cache = new PixelCache(pool, PixelBudget.CacheBudgetFor(options.PixelBudgetBytes), TimeProvider.System);
        _read = new PageReadStage(source, _encoded, _metrics);
        _decode = new PageDecodeStage(decoders, pool, _cache, _tables, _metrics, _tracker, source.Id, Wake);
        _readErrors = new SourceError[count];
        _speculativeByteCap = PixelBudget.SpeculativeUnitFor(options.PixelBudgetBytes);
        _coarserTierSavesWork = TierBenefit.SavesWork(source.Pages);
        _readiness = new BookReadiness(BookReadyState.Preparing, 0, count, 0, 0);

        // A size the source already knows counts as read from the header.
        for (int i = 0; i < count; i++)
        {
            if (source.Pages[i].KnownSize is { } known)
                _tables.Sizes.Confirm(i, known, PageSizeConfidence.HeaderScanned);
        }

        _scheduler = new PageScheduler(this, new AdaptivePrefetchPolicy(), new PageSchedulerOptions
        {
            PageCount = count,
            ReadParallelism = PageSchedulerOptions.ReadParallelismFor(source.Capabilities),
        });
        _scheduler.Start();
        // Off the caller's thread: a solid archive's prepare extracts the whole book.
        _prepare = Task.Run(PrepareAsync);
    }

    public BookId Book => _source.Id;

    public int PageCount => _source.Pages.Count;

    public BookReadiness Readiness
    {
        get { using (_gate.EnterScope()) return _readiness; }
    }

    public int SizeRevision => _tables.Sizes.Revision;

    public bool AreAllSizesKnown => _tables.Sizes.AreAllSizesKnown;

    public long ContentVersion => _tables.Ready.Version;

    public int GetPageSizes(int startIndex, Span<PageSizeInfo> destination) => _tables.Sizes.Fill(startIndex, destination);

    public void RequestAllPageSizes()
    {
        // Once per book: every scan either confirms a size or gives up, so asking again would only repeat them.
        if (Volatile.Read(ref _disposed) != 0 || Interlocked.Exchange(ref _sizesRequested, 1) != 0) return;
        for (int i = 0; i < PageCount; i++)
        {
            if (_tables.Sizes.ConfidenceOf(i) < PageSizeConfidence.HeaderScanned)
                _scheduler.RequestHeaderScan(i);
        }
    }

    public PageState GetPageState(int index)
    {
        var page = new PageRef(Book, index);
        return _tables.States.Compose(index, _tables.Sizes.ConfidenceOf(index), _cache.ContainsAny(page),
            _cache.Contains(new PixelKey(page, ScaleTier.Eighth, PixelFormat.Bgra32Premul)));
    }

    public PageQuality SnapQuality(int index, int desiredWidth, int desiredHeight, bool allowLowerQuality)
    {
        PageDimensions size = _tables.Sizes.Get(index).Size;
        PageDimensions target = TierLadder.SizeFor(size, TierLadder.Snap(size, desiredWidth, desiredHeight));
        return new PageQuality(target.Width, target.Height, allowLowerQuality);
    }

    public bool TryLease(int index, in PageQuality quality, out PixelLease lease)
    {
        ScaleTier tier = TierLadder.Snap(_tables.Sizes.Get(index).Size, quality.TargetWidth, quality.TargetHeight);
        bool hit = _cache.TryLease(new PageRef(Book, index), tier, quality.AllowLowerQuality, out lease, out ScaleTier served);
        _metrics.RecordLease(hit);
        if (hit) _tracker.OnLeased(index, served);
        return hit;
    }

    public void Prioritize(in PageWindow window)
    {
        if (Volatile.Read(ref _disposed) != 0 || PageCount == 0) return;

        int first = Math.Clamp(Math.Min(window.VisibleFirst, window.CurrentIndex), 0, PageCount - 1);
        int last = Math.Clamp(Math.Max(window.VisibleLast, window.CurrentIndex), 0, PageCount - 1);
        _cache.SetVisible(first, last);
        // The target tier decides whether a stored tier is published as final or provisional.
        for (int i = first; i <= last; i++)
        {
            _tables.States.SetTargetTier(i,
                TierLadder.Snap(_tables.Sizes.Get(i).Size, window.TargetPixelWidth, window.TargetPixelHeight));
        }

        if (_mailbox.Publish(in window, RequestedTier(in window)))
            _scheduler.RequestPlan();
    }

    public int DrainReady(long sinceVersion, Span<PageReadyEvent> buffer, out long newVersion, out bool overflowed)
        => _tables.Ready.Drain(sinceVersion, buffer, out newVersion, out overflowed);

    public IDisposable SubscribeWake(Action wake)
    {
        ArgumentNullException.ThrowIfNull(wake);
        using (_gate.EnterScope()) _wakes = [.. _wakes, wake];
        return new WakeSubscription(this, wake);
    }

    /// <summary>쪽의 책 안 이름. 없는 쪽이면 빈 문자열.</summary>
    public string PageName(int index) => (uint)index < (uint)PageCount ? _source.Pages[index].Name : string.Empty;

    /// <summary>쪽을 원본 크기로 새로 디코드해 PNG 로 돌려준다. 읽거나 디코드하지 못하면 null.</summary>
    public async Task<byte[]?> ExportCurrentAsPngAsync(int index)
    {
        if ((uint)index >= (uint)PageCount || Volatile.Read(ref _disposed) != 0) return null;
        PageReadResult read = await _read.ReadAsync(index, _shutdown.Token).ConfigureAwait(false);
        using PageData? data = read.Data;
        return data is null ? null : EncodePng(data.Span);
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;

        await _shutdown.CancelAsync().ConfigureAwait(false);
        await _prepare.ConfigureAwait(false);
        await _scheduler.DisposeAsync().ConfigureAwait(false);
        // Pixels still leased are released with their last lease.
        _cache.Dispose();
        _encoded.Clear();
        await _source.DisposeAsync().ConfigureAwait(false);
    }

    // --- IPipelineHost: called from the scheduler's threads ----------------------------------

    bool IPipelineHost.TryTakePlanInput(out PageWindow window, out PipelineStats stats, out PlanContext context)
    {
        if (!_mailbox.TryTake(out window))
        {
            stats = default;
            context = default;
            return false;
        }

        _metrics.SetQueued(_scheduler.Queue.Count);
        stats = _metrics.Snapshot(new CacheLoad(_cache.BytesResident, _cache.ByteBudget, 0));
        AdvanceFrontier(in window);
        context = new PlanContext(PageCount, Readiness.PagesReady, RequestedTier(in window), _speculativeByteCap,
            _tables.Sizes.Estimate.ByteLength, _frontier.Forward, _frontier.Backward, _latch.IsOpen,
            _coarserTierSavesWork);
        return true;
    }

    void IPipelineHost.OnJobQueued(in PageJob job) => _tables.States.MarkQueued(job.Index);

    bool IPipelineHost.TryBeginJob(in PageJob job)
    {
        PageStateTable states = _tables.States;
        // A page already held at this quality, a tier that can never succeed, or a tier over the cap it is asked
        // under is not read again; this is what keeps a failed page from being retried on every plan.
        if (states.IsTierDead(job.Index, job.Tier)
            || (job.MaxOutputBytes > 0 && states.IsTierOverCap(job.Index, job.Tier))
            || _cache.Covers(new PixelKey(new PageRef(Book, job.Index), job.Tier, PixelFormat.Bgra32Premul)))
        {
            states.MarkDropped(job.Index);
            return false;
        }

        states.MarkStarted(job.Index);
        _metrics.AddInFlight(1);
        return true;
    }

    async ValueTask<PageData> IPipelineHost.ReadPageAsync(int index, CancellationToken ct)
    {
        PageReadResult read = await _read.ReadAsync(index, ct).ConfigureAwait(false);
        if (read.IsSuccess) return read.Data!;

        // The scheduler takes a null page as a failed read and calls OnJobFailed.
        _readErrors[index] = read.Error;
        return null!;
    }

    void IPipelineHost.DecodePage(in PageJob job, PageData ownedData) => _decode.Execute(in job, ownedData, _shutdown.Token);

    void IPipelineHost.OnJobFailed(in PageJob job, SourceError error)
    {
        SourceError reason = _readErrors[job.Index] is not SourceError.None and var read ? read : error;
        // A page the source cannot give is as final as one the decoder cannot read.
        _decode.FailPermanently(job.Index, reason switch
        {
            SourceError.Corrupt or SourceError.CrcMismatch => DecodeError.Corrupt,
            SourceError.TooLarge => DecodeError.TooLarge,
            SourceError.Unsupported or SourceError.PasswordRequired => DecodeError.Unsupported,
            _ => DecodeError.Truncated,
        }, reason.ToString());
    }

    void IPipelineHost.OnJobFinished(in PageJob job)
    {
        _tables.States.MarkFinished(job.Index);
        _metrics.AddInFlight(-1);
        // The first finished job opens speculation, and the window is planned again so its neighbours are asked for.
        if (!_latch.IsOpen && _latch.Observe(visibleSettled: false, anyWorkFinished: true))
            Replan();
    }

    async ValueTask IPipelineHost.ScanHeaderAsync(int index, CancellationToken ct)
    {
        for (int bytes = _headerLadder.NextBytes(); ; bytes = _headerLadder.FullBytes)
        {
            PageReadResult read = await _read.ReadHeaderAsync(index, bytes, ct).ConfigureAwait(false);
            if (read.Data is not { } data) return;

            bool found;
            int length = data.Length;
            using (data) found = TryConfirmSize(index, data.Span);

            if (found)
            {
                if (bytes < _headerLadder.FullBytes) _headerLadder.OnProbeHit();
                return;
            }

            // A head shorter than asked is the whole page, and a miss at the full window is final.
            if (bytes >= _headerLadder.FullBytes || length < bytes) return;
            _headerLadder.OnProbeMissed();
        }
    }

    // --- helpers -------------------------------------------------------------------------------

    private ScaleTier RequestedTier(in PageWindow window)
        => TierLadder.Snap(_tables.Sizes.Get(window.CurrentIndex).Size, window.TargetPixelWidth, window.TargetPixelHeight);

    /// <summary>
    /// The decode-ahead edges move past pages that are already held or failed, and past one that has stalled for
    /// <see cref="DecodeAheadFrontier.StallsBeforeSkip"/> plans in a row.
    /// </summary>
    private void AdvanceFrontier(in PageWindow window)
    {
        _frontier.Rebase(window.CurrentIndex, window.Intent);
        while (IsSettled(_frontier.Forward)) _frontier.SkipForward();
        if ((uint)_frontier.Forward < (uint)PageCount && _frontier.StallForward()) _frontier.SkipForward();
        while (IsSettled(_frontier.Backward)) _frontier.SkipBackward();
        if ((uint)_frontier.Backward < (uint)PageCount && _frontier.StallBackward()) _frontier.SkipBackward();
    }

    private bool IsSettled(int index)
        => (uint)index < (uint)PageCount
           && (_tables.States.HasFlags(index, PageState.Failed) || _cache.ContainsAny(new PageRef(Book, index)));

    private void Replan()
    {
        if (Volatile.Read(ref _disposed) != 0) return;
        _mailbox.RequestPlan();
        _scheduler.RequestPlan();
    }

    private async Task PrepareAsync()
    {
        PrepareResult result;
        try
        {
            result = await _source.PrepareAsync(new PrepareSink(this), _shutdown.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        BookReadiness last = Readiness;
        SetReadiness(result.IsSuccess
            ? last with { State = BookReadyState.Ready, PagesReady = PageCount }
            : last with { State = BookReadyState.Failed });
    }

    private void SetReadiness(in BookReadiness readiness)
    {
        int before;
        using (_gate.EnterScope())
        {
            before = _readiness.PagesReady;
            _readiness = readiness;
        }

        // The planner only asks for pages that are ready, so newly ready pages need a new plan.
        if (readiness.PagesReady > before) Replan();
        _tables.Ready.Bump();
        Wake();
    }

    private bool TryConfirmSize(int index, ReadOnlySpan<byte> bytes)
    {
        var candidates = new IImageDecoder[MaxCandidates];
        int count = _decoders.Resolve(bytes[..Math.Min(ResolveBytes, bytes.Length)], candidates);
        for (int i = 0; i < count; i++)
        {
            if (!candidates[i].TryReadInfo(bytes, out ImageInfo info) || !info.Size.IsValid) continue;
            if (_tables.Sizes.Confirm(index, info.DisplaySize, PageSizeConfidence.HeaderScanned))
            {
                _tables.Ready.Bump();
                Wake();
            }

            return true;
        }

        return false;
    }

    // The pixel cache may hold only a screen-sized tier, so an export decodes the page afresh at its full size.
    // Like the clipboard encoder, it keeps the stored orientation.
    private unsafe byte[]? EncodePng(ReadOnlySpan<byte> bytes)
    {
        var candidates = new IImageDecoder[MaxCandidates];
        int count = _decoders.Resolve(bytes[..Math.Min(ResolveBytes, bytes.Length)], candidates);
        for (int i = 0; i < count; i++)
        {
            IImageDecoder decoder = candidates[i];
            if (!decoder.TryReadInfo(bytes, out ImageInfo info)
                || !decoder.TryPlan(bytes, new DecodeRequest(info.Size.Width, info.Size.Height), out DecodePlan plan))
                continue;

            DecodeResult result = decoder.Decode(bytes, in plan, _pool, _shutdown.Token);
            if (result.Buffer is not { } buffer) return null;
            using (buffer)
            {
                var imageInfo = new SKImageInfo(buffer.Width, buffer.Height, SKColorType.Bgra8888,
                    plan.IsOpaque ? SKAlphaType.Opaque : SKAlphaType.Premul);
                using SKImage? image = SKImage.FromPixels(imageInfo, (nint)buffer.UnsafePointer, buffer.Stride);
                using SKData? png = image?.Encode(SKEncodedImageFormat.Png, 100);
                return png?.ToArray();
            }
        }

        return null;
    }

    private void Wake()
    {
        foreach (Action wake in Volatile.Read(ref _wakes))
            wake();
    }

    private void Unsubscribe(Action wake)
    {
        using (_gate.EnterScope())
        {
            int at = Array.IndexOf(_wakes, wake);
            if (at >= 0) _wakes = [.. _wakes[..at], .. _wakes[(at + 1)..]];
        }
    }

    private sealed class WakeSubscription(PageProvider owner, Action wake) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0) owner.Unsubscribe(wake);
        }
    }

    private sealed class PrepareSink(PageProvider owner) : IProgress<PrepareProgress>
    {
        public void Report(PrepareProgress value)
            => owner.SetReadiness(new BookReadiness(BookReadyState.Preparing, value.PagesReady, value.PagesTotal,
                value.BytesDone, value.BytesTotal));
    }
}
