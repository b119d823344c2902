/*
 * Reads a ZIP entry's body starting at an already resolved data offset. ReadFullAsync fills the
 * caller's buffer with the whole entry: Stored data is copied directly, while Deflate data is read
 * into a pooled buffer and inflated, and both are then checked against the CRC. ReadPrefixAsync
 * returns only the leading bytes for header probing and does no CRC check. The caller keeps
 * ownership of the handle.
 */
using System.Buffers;
using Microsoft.Win32.SafeHandles;
using XView.Abstractions;

namespace XView.Core.Zip;

/// <summary>
/// 로컬 헤더의 데이터 오프셋에서 엔트리 본문을 읽어 압축을 푼다. 핸들은 소유하지 않는다.
/// </summary>
internal static class ZipEntryDataReader
{
    /// <summary>
    /// The prefix path reads at most 32 KiB of compressed input, whatever size the destination is.
    /// </summary>
    private const int MaxPrefixProbeBytes = 32 * 1024;

    /// <summary>
    /// 엔트리를 통째로 읽어 CRC-32를 검증한다. <paramref name="archiveLength"/>는 읽기 시점의
    /// 아카이브 길이다. 본문과 로컬 헤더는 중앙 디렉터리 크기로 덮여 있지 않았으므로 호출자가
    /// 이 값으로 위치를 여기서 재검증한다.
    /// </summary>
    public static async ValueTask<SourceError> ReadFullAsync(
        SafeFileHandle handle, ZipEntry entry, long dataOffset, long archiveLength,
        Memory<byte> destination, CancellationToken ct)
    {
        if (entry.Method == ZipCompressionMethod.Stored)
        {
            // For Stored data the destination length is the expected size, so the range is checked
            // against the archive length before any read.
            if (dataOffset + destination.Length > archiveLength)
            {
                return SourceError.Corrupt;
            }

            var got = await OffsetBlockReader.FillAsync(handle, destination, dataOffset, ct).ConfigureAwait(false);

            return got < destination.Length
                ? SourceError.Corrupt
                : Verify(in entry, destination.Span);
        }

        if (entry.Method != ZipCompressionMethod.Deflate)
        {
            return SourceError.Unsupported;
        }

        // A full read needs a positive compressed size that lies wholly inside the archive.
        if (entry.CompressedSize <= 0 || dataOffset + entry.CompressedSize > archiveLength)
        {
            return SourceError.Corrupt;
        }

        var compressedLength = (int)Math.Min(entry.CompressedSize, int.MaxValue);
        // Rent may return a larger array, so compressedLength is passed on explicitly to the read
        // and the inflater.
        var rented = ArrayPool<byte>.Shared.Rent(compressedLength);

        try
        {
            var got = await OffsetBlockReader
                .FillAsync(handle, rented.AsMemory(0, compressedLength), dataOffset, ct).ConfigureAwait(false);

            if (got < compressedLength)
            {
                return SourceError.Corrupt;
            }

            // The native inflater is used when LibDeflateBackend reports it available; otherwise
            // the managed one is used.
            var error = LibDeflateBackend.IsAvailable
                ? NativeInflate.Full(rented, compressedLength, destination.Span)
                : ManagedInflate.Full(rented, compressedLength, destination.Span);

            return error != SourceError.None ? error : Verify(in entry, destination.Span);
        }
        finally
        {
            // The buffer goes back to the pool even when the read throws or is cancelled.
            ArrayPool<byte>.Shared.Return(rented);
        }
    }

    /// <summary>헤더 전용 경로용 앞부분만 읽는다. CRC는 전체 길이가 필요하므로 검증하지 않는다.</summary>
    public static async ValueTask<int> ReadPrefixAsync(
        SafeFileHandle handle, ZipEntry entry, long dataOffset, long archiveLength,
        Memory<byte> destination, CancellationToken ct)
    {
        if (destination.IsEmpty)
        {
            return 0;
        }

        if (entry.Method == ZipCompressionMethod.Stored)
        {
            // Example: UncompressedSize 1000 with 600 bytes left in the archive and a 4096-byte
            // destination gives take = 600.
            var available = Math.Min(entry.UncompressedSize, archiveLength - dataOffset);
            var take = (int)Math.Min(destination.Length, Math.Max(available, 0));

            return take <= 0
                ? 0
                : await OffsetBlockReader.FillAsync(handle, destination[..take], dataOffset, ct).ConfigureAwait(false);
        }

        if (entry.Method != ZipCompressionMethod.Deflate)
        {
            return 0;
        }

        // An unknown compressed size (0 or less) means reading to the end of the archive; for
        // example, 100000 bytes remaining is then clamped to 32768.
        var compressed = entry.CompressedSize > 0 ? entry.CompressedSize : archiveLength - dataOffset;
        var compressedLength = (int)Math.Min(MaxPrefixProbeBytes, Math.Min(compressed, archiveLength - dataOffset));

        if (compressedLength <= 0)
        {
            return 0;
        }

        var rented = ArrayPool<byte>.Shared.Rent(compressedLength);

        try
        {
            var got = await OffsetBlockReader
                .FillAsync(handle, rented.AsMemory(0, compressedLength), dataOffset, ct).ConfigureAwait(false);

            // Prefix inflation always goes through ManagedInflate, even when the native backend is
            // available.
            return got <= 0 ? 0 : ManagedInflate.Prefix(rented, got, destination.Span);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(rented);
        }
    }

    private static SourceError Verify(in ZipEntry entry, ReadOnlySpan<byte> data)
    {
        // An entry whose recorded CRC is 0 is accepted without computing the checksum.
        if (entry.Crc32 == 0)
        {
            return SourceError.None;
        }

        return Crc32.Compute(data) == entry.Crc32 ? SourceError.None : SourceError.Corrupt;
    }
}
