using XView.Abstractions;

namespace XView.Core.Pipeline;

/// <summary>
///   Construction-time configuration for <see cref="PageScheduler"/>.
/// </summary>
internal sealed class PageSchedulerOptions
{
    /// <summary>
    /// Used only by ReadParallelismFor; the CPU-bound branch returns this value.
    /// </summary>
    private const int CpuBoundReadParallelism = 2;

    internal int PageCount { get; set; }

    // One decode worker per core but one, and never fewer than one.
    internal int DecodeWorkerCount { get; set; } = Math.Max(1, Environment.ProcessorCount - 1);

    /// <summary>
    ///   How many read lanes to run, which is how many pages are read at once.
    /// </summary>
    internal int ReadParallelism { get; set; } = 2;

    /// <summary>
    /// Passed to the JobQueue as the capacity of each priority level; a job past it is not
    /// admitted.
    /// </summary>
    internal int QueueCapacityPerLevel { get; set; } = 256;

    /// <summary>
    /// Sizes the plan buffer once; a policy cannot return more requests than this per plan.
    /// </summary>
    internal int MaxPlanRequests { get; set; } = 64;

    /// <summary>
    ///   How long a speculative entry may wait in the queue. Zero or less
    ///   disables the deadline entirely.
    /// </summary>
    internal TimeSpan SpeculativeDeadline { get; set; } = TimeSpan.FromSeconds(3);

    /// <summary>
    ///   The clock behind the deadlines. Injectable rather than reading
    ///   <see cref="TimeProvider.System"/> directly, so a test can use a clock
    ///   that does not move.
    /// </summary>
    internal TimeProvider Time { get; set; } = TimeProvider.System;

    /// <summary>
    ///   How many read lanes a source can usefully feed. Two, whether or not the
    ///   source has declared its read CPU-bound.
    /// </summary>
    internal static int ReadParallelismFor(in SourceCapabilities capabilities)
        => capabilities.ReadIsCpuBound
            ? CpuBoundReadParallelism
            : 2;
}

/// <summary>
///   Page sizes for one file: what the viewport geometry runs on instead of a guess.
/// </summary>
/// <remarks>
///   <para>Each page carries a confidence, so a later, stronger answer replaces an
///   earlier, weaker one and never the reverse.</para>
///   <para>A page with no size reads as the current estimate.</para>
/// </remarks>
internal sealed class PageSizeTable
{
    private readonly int[] _widths;
    private readonly int[] _heights;
    private readonly byte[] _confidence;
    private readonly int[] _traits;

    // What a page reads as while nothing better is known. It starts at the consumer's
    // guess and, as pages become known, settles to their mean.
    private PageDimensions _estimate;
    private long _knownWidthSum;
    private long _knownHeightSum;
    private int _knownCount;
    private int _revision;

    private readonly Lock _gate = new();

    internal PageSizeTable(int pageCount, PageDimensions estimate)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(pageCount);

        // Arrays are sized once; the page count never changes for the table's lifetime.
        _widths = new int[pageCount];
        _heights = new int[pageCount];
        _confidence = new byte[pageCount];
        _traits = new int[pageCount];

        // An invalid guess falls back to a default page size.
        _estimate = estimate.IsValid ? estimate : new PageDimensions(1600, 2400);

        for (int i = 0; i < pageCount; i++)
        {
            _widths[i] = _estimate.Width;
            _heights[i] = _estimate.Height;
        }
    }

    internal int Count => _widths.Length;

    /// <summary>
    ///   Advances on every change to the table.
    /// </summary>
    internal int Revision => Volatile.Read(ref _revision);

    /// <summary>
    ///   Whether every page's size has been confirmed.
    /// </summary>
    internal bool AreAllSizesKnown => Volatile.Read(ref _knownCount) >= _widths.Length;

    internal int KnownCount => Volatile.Read(ref _knownCount);

    internal PageSizeInfo Get(int index)
    {
        // The unsigned compare rejects negative and too-large indexes at once; either returns the
        // estimate as Unknown, without locking.
        if ((uint)index >= (uint)_widths.Length)
            return new PageSizeInfo(_estimate, PageSizeConfidence.Unknown, PageTraits.None, NormalizedRect.Full);

        using var scope = _gate.EnterScope();
        return Compose(index);
    }

    /// <summary>
    ///   Fills destination with a contiguous run of size records in one lock
    ///   acquisition, returning how many were filled.
    /// </summary>
    internal int Fill(int startIndex, Span<PageSizeInfo> destination)
    {
        if (startIndex < 0 || destination.IsEmpty) return 0;

        // A start past the end gives zero remaining instead of a negative count.
        int remaining = Math.Max(0, _widths.Length - startIndex);
        int count = Math.Min(remaining, destination.Length);
        if (count == 0) return 0;

        using var scope = _gate.EnterScope();
        for (int i = 0; i < count; i++)
            destination[i] = Compose(startIndex + i);

        return count;
    }

    /// <summary>
    ///   Records a size for one page: a stronger answer replaces a weaker one, and
    ///   an equal or weaker one is ignored.
    /// </summary>
    /// <remarks>
    ///   Returns whether anything changed.
    /// </remarks>
    internal bool Confirm(int index, PageDimensions size, PageSizeConfidence confidence)
    {
        if ((uint)index >= (uint)_widths.Length) return false;
        if (!size.IsValid || confidence == PageSizeConfidence.Unknown) return false;

        using var scope = _gate.EnterScope();
        var current = (PageSizeConfidence)_confidence[index];
        // An equal confidence is also ignored, so the first answer at a given level wins.
        if ((int)current >= (int)confidence)
            return false;

        // The first answer for a page sets its size and counts it as known; a later,
        // stronger one replaces its size and raises the confidence.
        if (current == PageSizeConfidence.Unknown)
        {
            _widths[index] = size.Width;
            _heights[index] = size.Height;
            // Sums are long, so many large pages add up without int overflow.
            _knownWidthSum += size.Width;
            _knownHeightSum += size.Height;
            _knownCount++;
            _confidence[index] = (byte)confidence;
            RefreshEstimate();
        }
        else
        {
            _knownWidthSum += size.Width - _widths[index];
            _knownHeightSum += size.Height - _heights[index];
            _widths[index] = size.Width;
            _heights[index] = size.Height;
        }

        // On a stronger later answer the stored size is replaced and the confidence rises.
        _confidence[index] = (byte)confidence;
        // Revision moves on a confidence rise alone too, so readers see the new confidence.
        Interlocked.Increment(ref _revision);
        return true;
    }

    internal void AddTraits(int index, PageTraits traits)
    {
        if ((uint)index >= (uint)_traits.Length) return;

        using var scope = _gate.EnterScope();
        _traits[index] |= (int)traits;
        Interlocked.Increment(ref _revision);
    }

    internal PageSizeConfidence ConfidenceOf(int index)
        => (uint)index >= (uint)_confidence.Length
            ? PageSizeConfidence.Unknown
            : (PageSizeConfidence)Volatile.Read(ref _confidence[index]);

    /// <summary>The geometry an unconfirmed page reads as.</summary>
    internal PageDimensions Estimate
    {
        get { using var scope = _gate.EnterScope(); return _estimate; }
    }

    private PageSizeInfo Compose(int index)
        => new(
            new PageDimensions(_widths[index], _heights[index]),
            (PageSizeConfidence)_confidence[index],
            (PageTraits)_traits[index],
            NormalizedRect.Full);

    /// <summary>
    ///   Recomputes the estimate - and rewrites the pages that were answering from
    ///   the old one - only when the known count reaches a power of two, instead of
    ///   one full-table rewrite per confirmed page.
    /// </summary>
    private void RefreshEstimate()
    {
        if (_knownCount <= 0) return;

        // True only at a power of two. Counts 1, 2, 4 and 8 refresh; counts 3 and 5 do not,
        // keeping full rewrites to about log2 of the page count.
        if ((_knownCount & (_knownCount - 1)) != 0) return;

        _estimate = new PageDimensions(
            (int)Math.Max(1, _knownWidthSum / _knownCount),
            (int)Math.Max(1, _knownHeightSum / _knownCount));

        // Only unknown pages follow the estimate forward - pages that have been
        // confirmed keep their own size.
        for (int i = 0; i < _widths.Length; i++)
        {
            if (_confidence[i] != (byte)PageSizeConfidence.Unknown) continue;
            _widths[i] = _estimate.Width;
            _heights[i] = _estimate.Height;
        }
    }
}
