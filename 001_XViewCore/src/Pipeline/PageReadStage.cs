using XView.Abstractions;

namespace XView.Core.Pipeline;

/// <summary>
/// The read step of the pump: "give me page N, its bytes", as one call, for one
/// worker. Holds no scheduling state.
///
/// <para>A page that sits in the encoded cache is handed back as a view over the
/// cache's own slot. A cache miss hands back the source's bytes, which the
/// returned <see cref="PageData"/> takes over. A failed read disposes the
/// source's result before returning.</para>
/// </summary>
internal sealed class PageReadStage
{
    private readonly IPageSource _source;
    private readonly EncodedByteCache _encoded;
    private readonly PipelineMetrics _metrics;

    internal PageReadStage(IPageSource source, EncodedByteCache encoded, PipelineMetrics metrics)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(encoded);
        ArgumentNullException.ThrowIfNull(metrics);

        _source = source;
        _encoded = encoded;
        _metrics = metrics;
    }

    /// <summary>
    ///   Reads page <paramref name="index"/> in full: from the encoded cache when
    ///   it is there, from the source when it is not.
    /// </summary>
    /// <remarks>
    ///   Reads, records, stores: on a miss the bytes are copied into the encoded
    ///   cache unless the source served them zero-copy.
    /// </remarks>
    internal async ValueTask<PageReadResult> ReadAsync(int index, CancellationToken ct)
    {
        // A hit is a view over the cache's slot: nothing is handed out to be
        // given back.
        if (_encoded.TryGet(index, out byte[]? bytes, out int length))
            return new PageReadResult(PageData.FromCache(index, bytes!, length), SourceError.None, true);

        // The timer starts only on a miss, so cache hits never enter the read metric.
        long start = _metrics.Timestamp();
        PageBytes result = await _source.ReadAsync(index, ct).ConfigureAwait(false);

        if (!result.IsSuccess)
        {
            SourceError error = result.Error;
            // The failed result is disposed here because nothing downstream receives it; only the
            // error code survives.
            result.Dispose();
            return PageReadResult.Fail(error);
        }

        // Recorded before the store, so the metric covers the source read alone and not the copy
        // into the cache.
        _metrics.RecordRead(_metrics.ElapsedMs(start));

        // A zero-copy result already lives in the source's own backing store -
        // storing it again would be a second copy of the same bytes.
        if (!result.IsZeroCopy)
            _encoded.Store(index, result.AsSpan());

        // The returned data takes over the source's result, so the caller disposes it, not this
        // method.
        return new PageReadResult(PageData.FromSource(result), SourceError.None, false);
    }

    /// <summary>
    ///   Reads just the head of page <paramref name="index"/> - enough to answer its
    ///   size. A page the cache already holds answers from the cache.
    /// </summary>
    internal async ValueTask<PageReadResult> ReadHeaderAsync(int index, int maxBytes, CancellationToken ct)
    {
        // Zero or a negative size would ask the source for an empty head, so it is rejected before
        // any cache lookup.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxBytes);

        if (_encoded.TryGet(index, out byte[]? bytes, out int length))
            return new PageReadResult(PageData.FromCache(index, bytes!, length), SourceError.None, true);

        // Header reads are never stored in the encoded cache: a partial page must not answer a
        // later full read.
        PageBytes result = await _source.ReadHeaderAsync(index, maxBytes, ct).ConfigureAwait(false);

        if (!result.IsSuccess)
        {
            SourceError error = result.Error;
            result.Dispose();
            return PageReadResult.Fail(error);
        }

        return new PageReadResult(PageData.FromSource(result), SourceError.None, false);
    }
}

/// <summary>
///   What one read produced: the page's bytes, or the reason there are none.
/// </summary>
/// <remarks>
///   <see cref="FromCache"/> tells whether the bytes came out of the encoded
///   cache rather than from the source.
/// </remarks>
internal readonly record struct PageReadResult(PageData? Data, SourceError Error, bool FromCache)
{
    /// <summary>
    /// Both conditions are checked, so a result with no error but no data still counts as a
    /// failure.
    /// </summary>
    internal bool IsSuccess => Error == SourceError.None && Data is not null;

    internal static PageReadResult Fail(SourceError error) => new(null, error, false);
}
