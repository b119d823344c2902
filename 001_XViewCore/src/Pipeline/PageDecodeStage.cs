using System;
using System.Threading;
using XView.Abstractions;
using XView.Core.Caching;

namespace XView.Core.Pipeline;

/// <summary>
/// Turns one job's owned file bytes into a cached pixel entry: resolve candidate decoders by the leading bytes, probe
/// the header, plan, decode into a pool buffer, and store.
///
/// Owns no thread. <see cref="Execute"/> takes the job's <see cref="PageData"/> and releases it in its
/// <c>finally</c>, so every exit path here, including cancellation, leaks nothing. Decoding is synchronous within
/// one call: a worker is busy for the job's whole duration.
///
/// A store the cache refuses is not a page failure: it is counted as retryable, readers are woken, and the page is
/// requested again later.
/// </summary>
internal sealed class PageDecodeStage
{
    /// <summary>The pixel format every decode in this stage produces.</summary>
    private const PixelFormat Format = PixelFormat.Bgra32Premul;

    private readonly IDecoderRegistry _decoders;
    private readonly IBufferPool _pool;
    private readonly PixelCache _cache;
    private readonly PageTables _tables;
    private readonly PipelineMetrics _metrics;
    private readonly WastedDecodeTracker _tracker;
    private readonly BookId _book;
    private readonly Action _wake;

    /// <summary>How many leading bytes are offered to the decoder registry to pick candidate decoders.</summary>
    private const int HeaderProbeBytes = 64;

    /// <summary>
    /// Upper bound on the candidate decoders resolved for one file; they are tried in order.
    ///
    /// Each pool worker runs on its own thread, so the per-thread candidate array needs no lock.
    /// </summary>
    private const int MaxCandidates = 4;

    [ThreadStatic]
    private static IImageDecoder[]? _candidates;

    /// <summary>
    /// Outcomes that are not final — memory pressure during decode or a store the cache refused. The page will be
    /// requested again, so only this counter moves.
    /// </summary>
    private long _retryableFailures;

    internal PageDecodeStage(IDecoderRegistry decoders, IBufferPool pool, PixelCache cache, PageTables tables,
        PipelineMetrics metrics, WastedDecodeTracker tracker, BookId book, Action wake)
    {
        ArgumentNullException.ThrowIfNull(decoders);
        ArgumentNullException.ThrowIfNull(pool);
        ArgumentNullException.ThrowIfNull(cache);
        ArgumentNullException.ThrowIfNull(tables);
        ArgumentNullException.ThrowIfNull(metrics);
        ArgumentNullException.ThrowIfNull(tracker);
        ArgumentNullException.ThrowIfNull(wake);

        _decoders = decoders;
        _pool = pool;
        _cache = cache;
        _tables = tables;
        _metrics = metrics;
        _tracker = tracker;
        _book = book;
        _wake = wake;
    }

    internal long RetryableFailures => Interlocked.Read(ref _retryableFailures);

    /// <summary>Decode one job's bytes into the cache. Never throws for a page that failed — a fault is a state.</summary>
    internal void Execute(in PageJob job, PageData ownedData, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(ownedData);

        try
        {
            Run(in job, ownedData, ct);
        }
        finally
        {
            // Released on EVERY path: success, a fault, a cap miss or cancellation — this is what keeps
            // cancellation from leaking the buffer.
            ownedData.Dispose();
        }
    }

    private void Run(in PageJob job, PageData data, CancellationToken ct)
    {
        // The per-thread array is reused across jobs, so slots beyond count may hold stale
        // decoders from an earlier job. Only indices below count are read.
        IImageDecoder[] candidates = _candidates ??= new IImageDecoder[MaxCandidates];
        ReadOnlySpan<byte> bytes = data.Span;
        // Short files offer their whole length as the header. A 20-byte file probes 20 bytes, not
        // 64.
        ReadOnlySpan<byte> header = bytes[..Math.Min(HeaderProbeBytes, bytes.Length)];

        // Resolve fills at most the array's MaxCandidates slots and returns how many it filled.
        // Zero means no decoder recognised the leading bytes.
        int count = _decoders.Resolve(header, candidates);
        if (count == 0)
        {
            FailPermanently(job.Index, DecodeError.Unsupported);
            return;
        }

        // The first candidate that produces the page's outcome wins. A candidate that cannot read the header, or
        // cannot plan the request while no output cap is set, gives the next candidate its chance; any other
        // outcome stops the walk.
        for (int i = 0; i < count; i++)
        {
            bool landed = TryDecodeWith(candidates[i], in job, bytes, ct, out bool tryNext);
            if (landed || !tryNext)
            {
                return;
            }
        }

        // This is reached only when every candidate failed to read the header, or failed to plan
        // with no cap set.
        FailPermanently(job.Index, DecodeError.Unsupported); // every candidate declined; nothing to blame but the source
    }

    /// <summary>
    /// One candidate against one file; returns <c>true</c> when this candidate provided the page's outcome and
    /// <c>false</c> when the next candidate may still win (<paramref name="tryNext"/> tells whether the walk may
    /// go on).
    /// </summary>
    private bool TryDecodeWith(IImageDecoder decoder, in PageJob job, ReadOnlySpan<byte> bytes, CancellationToken ct, out bool tryNext)
    {
        tryNext = true;

        // A header that parses but reports an invalid size is treated the same as an unreadable
        // header.
        if (!decoder.TryReadInfo(bytes, out ImageInfo info) || !info.Size.IsValid)
        {
            return false;
        }

        // The tier ladder picks the render target from the page's display size; the job's output cap travels
        // with the request.
        PageDimensions target = TierLadder.SizeFor(info.DisplaySize, job.Tier);

        DecodeRequest request = new(target.Width, target.Height, Format,
            MaxOutputBytes: job.MaxOutputBytes);

        if (!decoder.TryPlan(bytes, ref request, out DecodePlan plan))
        {
            // A cap of zero means no cap. Only a capped job turns a refused plan into a final cap
            // miss for this tier. An uncapped refusal lets the next candidate try.
            if (job.MaxOutputBytes > 0)
            {
                tryNext = false; // with a cap set, a refused plan is a cap miss — no candidate can fit
                FailOverCap(in job, info.DisplaySize);
                return true;
            }

            return false; // ordinarily "unsupported" — the next candidate may still succeed
        }

        // A plan larger than the cache's whole byte budget could never be stored, so this tier is dead.
        if (plan.EstimatedByteLength > _cache.ByteBudget)
        {
            tryNext = false;
            FailTier(in job, DecodeError.TooLarge, info.DisplaySize);
            return true;
        }

        // From here on this candidate owns the outcome. A decode error or a throw never falls
        // through to another decoder.
        tryNext = false;
        return Decode(decoder, in job, bytes, in plan, ct);
    }

    private bool Decode(IImageDecoder decoder, in PageJob job, ReadOnlySpan<byte> bytes, in DecodePlan plan, CancellationToken ct)
    {
        long start = _metrics.Timestamp();
        DecodeResult result;

        try
        {
            result = decoder.Decode(bytes, in plan, _pool, ct);

            // Under memory pressure a visible page reclaims resident cache bytes and decodes once more, so it is not
            // failed only because a neighbour held the memory. Background work never evicts.
            if (result.Error == DecodeError.OutOfMemory && job.Priority == RequestPriority.Current
                && ReclaimFor(plan.EstimatedByteLength))
            {
                result = decoder.Decode(bytes, in plan, _pool, ct);
            }
        }
        catch (Exception exception)
        {
            // A throwing decoder is a page outcome, not a worker crash.
            FailPermanently(job.Index, DecodeError.NativeFailure, exception.GetType().Name);
            return true;
        }

        double elapsed = _metrics.ElapsedMs(start);

        if (!result.IsSuccess || result.Buffer is null)
        {
            HandleFailure(in job, result.Error, plan.DisplaySize);
            return true;
        }

        // Metrics are recorded only on success. The second value is output megapixels, so a
        // 2000x3000 output records 6.0.
        _metrics.RecordDecode(elapsed, (double)plan.OutputSize.Width * plan.OutputSize.Height / 1e6);
        Store(in job, result.Buffer, in plan);
        return true;
    }

    /// <summary>
    /// One reclamation step under memory pressure: trims the cache's resident bytes down by the bytes the decode
    /// needs. Returns whether anything was reclaimed; nothing to reclaim counts as nothing reclaimed.
    /// </summary>
    private bool ReclaimFor(long bytes)
    {
        long resident = _cache.BytesResident;
        // Trims to the current resident bytes minus the needed bytes, floored at zero. With 300 MB
        // resident and 120 MB needed, the target is 180 MB. A non-positive need or an empty cache
        // returns false without calling Trim, so the visible page gets no second decode.
        return bytes > 0 && resident > 0 && _cache.Trim(Math.Max(0, resident - bytes)) > 0;
    }

    private void Store(in PageJob job, PixelBuffer ownedBuffer, in DecodePlan plan)
    {
        // The key combines book, page and tier with the fixed format, so each tier of a page is a
        // separate cache entry.
        PixelKey key = new(new PageRef(_book, job.Index), job.Tier, Format);
        PixelEntryInfo info = new(plan.SourceSize, plan.Scale, plan.Orientation, plan.IsOpaque);

        // A refused store is counted as retryable, and the Ready table is bumped so that waiters
        // re-check. No size, flag or tracker update happens, so the page looks untouched and is
        // requested again.
        if (!_cache.TryStore(in key, ownedBuffer, in info))
        {
            // A capacity condition, not a page failure: nothing durable is recorded and the page is requested
            // again later.
            Interlocked.Increment(ref _retryableFailures); // counter — see RetryableFailures
            _tables.Ready.Bump();
            _wake();
            return;
        }

        // The tracker sees the store before the size is confirmed and the page is published. The
        // sweep runs last, once this page's entry and state are in place.
        _tracker.OnStored(job.Index, job.Tier);

        // A Full success confirms the page's display size; a coarser success only estimates it.
        _tables.Sizes.Confirm(job.Index, SourceDisplaySize(in plan),
            job.Tier == ScaleTier.Full ? PageSizeConfidence.Exact : PageSizeConfidence.Estimated);

        // Every stored tier marks the page as having a placeholder and awaiting a rerender. Only
        // an Eighth result is also flagged Provisional.
        PageState flags = PageState.HasPlaceholder | PageState.AwaitingRerender;
        if (job.Tier == ScaleTier.Eighth)
        {
            flags |= PageState.Provisional;
        }

        _tables.States.AddFlags(job.Index, flags);
        Publish(in job, in plan);

        _tracker.Sweep(_cache, _book, _metrics);
    }

    /// <summary>
    /// Orientation values from Transpose onward are the quarter-turn ones, so width and height
    /// swap. A 1200x1800 source in such an orientation reports 1800x1200 as its display size.
    /// </summary>
    private static PageDimensions SourceDisplaySize(in DecodePlan plan) => plan.Orientation < ImageOrientation.Transpose
        ? plan.SourceSize
        : new PageDimensions(plan.SourceSize.Height, plan.SourceSize.Width);

    private void Publish(in PageJob job, in DecodePlan plan)
    {
        // Confirmed once the decoded tier reaches the page's target tier, provisional below it.
        ScaleTier target = _tables.States.TargetTier(job.Index);
        // This relies on ScaleTier ordering coarse to fine, so a tier at or above the target
        // counts as final.
        PageAvailability availability = job.Tier >= target ? PageAvailability.Full : PageAvailability.Partial;

        _tables.Ready.Publish(new PageReadyEvent(job.Index, availability, plan.DisplaySize, SourceDisplaySize(in plan), DecodeError.None));
        _wake();
    }

    /// <summary>
    /// Codec-agnostic classification of a decode outcome, keyed on the <see cref="DecodeError"/> reason.
    ///
    /// Cancellation records nothing. Memory pressure is retryable: it is counted, readers are woken, and the page
    /// is requested again. An output size cap fails only that tier. Every other error fails the page.
    /// </summary>
    private void HandleFailure(in PageJob job, DecodeError error, PageDimensions sourceSize)
    {
        switch (error)
        {
            case DecodeError.OutOfMemory:
                Interlocked.Increment(ref _retryableFailures);
                _tables.Ready.Bump();
                _wake();
                return;

            case DecodeError.TooLarge:
                FailTier(in job, error, sourceSize);
                return;

            // A cancelled decode records nothing and does not wake readers. Whoever cancelled is
            // expected to re-request.
            case DecodeError.Canceled:
                return;

            default:
                FailPermanently(job.Index, error);
                return;
        }
    }

    /// <summary>
    /// The job's tier is over the output cap: that tier is marked so, and the size read from the header is kept as
    /// an estimate.
    /// </summary>
    private void FailOverCap(in PageJob job, PageDimensions sourceSize)
    {
        _tables.States.MarkTierOverCap(job.Index, job.Tier);

        _tables.Sizes.Confirm(job.Index, sourceSize, PageSizeConfidence.Estimated);
        _tables.Ready.Bump();
        _wake();
    }

    /// <summary>
    /// One tier that will never succeed. If every tier is now dead the page fails durably; otherwise readers are
    /// woken and the other tiers may still be produced.
    /// </summary>
    private void FailTier(in PageJob job, DecodeError error, PageDimensions sourceSize)
    {
        _tables.States.MarkTierDead(job.Index, job.Tier);

        // A dead tier fails the page for good only when no tier is left alive. The last page
        // failure then reports this tier's error.
        if (_tables.States.AreAllTiersDead(job.Index))
        {
            FailPermanently(job.Index, error);
            return;
        }

        // Other tiers may still succeed, so the size stays estimated.
        _tables.Sizes.Confirm(job.Index, sourceSize, PageSizeConfidence.Estimated);
        _tables.Ready.Bump();
        _wake();
    }

    /// <summary>
    /// A final verdict for the page: it is flagged failed, every tier is marked dead, and a waiter sees
    /// <see cref="PageAvailability.Failed"/> immediately.
    /// </summary>
    internal void FailPermanently(int index, DecodeError error, string? detail = null)
    {
        _tables.States.AddFlags(index, PageState.Failed);
        _tables.Sizes.AddTraits(index, PageTraits.DecodeFailed);

        // Walks every tier from Eighth up to Full through TierLadder.Finer, so no tier is left
        // alive and no later request retries the page. Full must be reachable from Eighth, or this
        // loop never ends.
        ScaleTier tier = ScaleTier.Eighth;

        while (true)
        {
            _tables.States.MarkTierDead(index, tier);

            if (tier == ScaleTier.Full)
            {
                break;
            }

            tier = TierLadder.Finer(tier);
        }

        _tables.Ready.Publish(new PageReadyEvent(index, PageAvailability.Failed, default,
            _tables.Sizes.Get(index).Size, error));
        _wake();
    }
}
