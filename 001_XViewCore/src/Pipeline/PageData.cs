using XView.Abstractions;

namespace XView.Core.Pipeline;

/// <summary>
/// Movable owner of exactly one decoded surface through decode, optional encoded
/// capture, and GPU upload. Native/host buffers are returned with <see cref="Dispose"/>.
/// </summary>
internal sealed class PageData : IDisposable
{
    /// <summary>
    /// Non-null only for source-backed data; Dispose swaps it to null so the buffer is released at
    /// most once.
    /// </summary>
    private PageBytes? _bytes;
    /// <summary>
    /// Cache-backed data borrows the cache's array and has nothing to release on Dispose.
    /// </summary>
    private readonly byte[]? _array;
    private readonly int _length;

    private PageData(PageBytes? ownedBytes, byte[]? array, int length)
    {
        _bytes = ownedBytes;
        _array = array;
        _length = length;
    }

    /// <summary>Artifact-page index this surface decodes, independent of display tier.</summary>
    internal int PageIndex { get; private init; }

    /// <summary>
    /// Once a source-backed instance is disposed, this falls back to the zero length passed at
    /// construction.
    /// </summary>
    internal int Length => _bytes?.Memory.Length ?? _length;

    /// <summary>Borrowed view for an in-pump upload before the owner disposes it.</summary>
    internal ReadOnlySpan<byte> Span => _bytes is not null
        ? _bytes.AsSpan()
        : new ReadOnlySpan<byte>(_array!, 0, _length);

    internal static PageData FromSource(PageBytes ownedBytes)
    {
        ArgumentNullException.ThrowIfNull(ownedBytes);
        return new PageData(ownedBytes, null, 0) { PageIndex = ownedBytes.PageIndex };
    }

    internal static PageData FromCache(int index, byte[] array, int length)
    {
        ArgumentNullException.ThrowIfNull(array);
        ArgumentOutOfRangeException.ThrowIfNegative(length);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(length, array.Length);
        return new PageData(null, array, length) { PageIndex = index };
    }

    public void Dispose() => Interlocked.Exchange(ref _bytes, null)?.Dispose();
}
