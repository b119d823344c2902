using System.Buffers;
using XView.Abstractions;

namespace XView.Core.Archives;

/// <summary>
/// 항목 스트림의 바이트를 메모리 버퍼로 거둔다. 상한을 넘으면 실패로 돌린다.
/// </summary>
internal static class ArchiveEntryReader
{
    /// <summary>
    /// Reads are split into slices of at most this size so cancellation is checked between slices;
    /// the unknown-length buffer also starts at this size.
    /// </summary>
    private const int ChunkBytes = 64 * 1024;

    /// <summary>전부 읽는다. <paramref name="expectedSize"/> 가 음수(크기 모름)이면 청킹으로 <paramref name="maxBytes"/> 이하로.</summary>
    public static ArchiveReadOutcome ReadAll(Stream stream, long expectedSize, long maxBytes, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(stream);

        // A declared size over the budget, or one too large for a single array, fails before any
        // allocation. A negative size passes this check and takes the unknown-length path.
        if (expectedSize > maxBytes || expectedSize > int.MaxValue)
        {
            return ArchiveReadOutcome.Failed(SourceError.TooLarge);
        }

        if (expectedSize >= 0)
        {
            // The exact declared size is allocated once. A zero size gives an empty buffer and
            // counts as success.
            var buffer = GC.AllocateUninitializedArray<byte>((int)expectedSize);
            var filled = Fill(stream, buffer, ct);

            // A stream that ends before the declared size counts as truncated. Any bytes past the
            // declared size are not read.
            return filled == buffer.Length
                ? ArchiveReadOutcome.Success(buffer, filled)
                : ArchiveReadOutcome.Failed(SourceError.Truncated);
        }

        return ReadUnknownLength(stream, maxBytes, ct);
    }

    /// <summary>앞 <paramref name="maxBytes"/> 만 읽는다.</summary>
    public static ArchiveReadOutcome ReadPrefix(Stream stream, int maxBytes, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxBytes);

        var buffer = GC.AllocateUninitializedArray<byte>(maxBytes);
        var filled = Fill(stream, buffer, ct);

        // A prefix read succeeds once at least one byte arrives, even if the buffer is not full.
        // Length holds the real count.
        return filled > 0 ? ArchiveReadOutcome.Success(buffer, filled) : ArchiveReadOutcome.Failed(SourceError.Truncated);
    }

    private static int Fill(Stream stream, byte[] buffer, CancellationToken ct)
    {
        var total = 0;
        while (total < buffer.Length)
        {
            ct.ThrowIfCancellationRequested();

            var chunk = Math.Min(ChunkBytes, buffer.Length - total);
            var read = stream.Read(buffer.AsSpan(total, chunk));
            // A non-positive read means end of stream. The caller compares the total against what
            // it expected.
            if (read <= 0)
            {
                break;
            }

            total += read;
        }

        return total;
    }

    private static ArchiveReadOutcome ReadUnknownLength(Stream stream, long maxBytes, CancellationToken ct)
    {
        var limit = Math.Min(maxBytes, int.MaxValue);
        var buffer = GC.AllocateUninitializedArray<byte>(ChunkBytes);
        var total = 0;

        while (true)
        {
            ct.ThrowIfCancellationRequested();

            // The buffer grows only when it is full, so a stream that ends exactly at a chunk
            // boundary never grows.
            if (total == buffer.Length)
            {
                // The buffer cannot grow past the limit, so failing here means the stream still
                // had data or only hit EOF at the limit. For example, with a 100000-byte limit:
                // 65536, then 100000, then TooLarge.
                if (buffer.Length >= limit)
                {
                    return ArchiveReadOutcome.Failed(SourceError.TooLarge);
                }

                // Doubling is capped at the limit. With a 200000-byte limit: 65536, 131072, then
                // 200000 instead of 262144.
                Array.Resize(ref buffer, (int)Math.Min(limit, (long)buffer.Length * 2));
            }

            var read = stream.Read(buffer.AsSpan(total));
            if (read <= 0)
            {
                // The buffer may be larger than the data. Only the first total bytes are valid.
                return ArchiveReadOutcome.Success(buffer, total);
            }

            total += read;
        }
    }
}
