using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using XView.Abstractions;
using XView.Native;

namespace XView.Core.Zip;

public static class Zip64ExtraField
{
    public const ushort HeaderId = 0x0001;
    public const uint Sentinel32 = 0xFFFF_FFFF;

    public static bool TryApply(ReadOnlySpan<byte> extra, ref long uncompressedSize, ref long compressedSize, ref long localHeaderOffset)
    {
        var cursor = 0;
        // Each extra block is a 2-byte id plus a 2-byte size, followed by its data.
        while (cursor + 4 <= extra.Length) {
            var id = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(extra[cursor..]);
            var size = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(extra[(cursor + 2)..]);
            var fieldStart = cursor + 4;
            // A block whose size runs past the extra area stops the scan, so the values stay as
            // they are.
            if (fieldStart + size > extra.Length) {
                return false;
            }
            if (id == HeaderId) {
                Consume(extra.Slice(fieldStart, size), ref uncompressedSize, ref compressedSize, ref localHeaderOffset);
                return true;
            }
            cursor = fieldStart + size;
        }
        return false;
    }

    /// <summary>
    /// Fields are present only for values that hold the sentinel, and always in this order; a field
    /// that does not fit leaves its value as it is.
    /// </summary>
    private static void Consume(ReadOnlySpan<byte> data, scoped ref long uncompressedSize, scoped ref long compressedSize, scoped ref long localHeaderOffset)
    {
        var cursor = 0;
        TakeIfSentinel(data, ref cursor, ref uncompressedSize);
        TakeIfSentinel(data, ref cursor, ref compressedSize);
        TakeIfSentinel(data, ref cursor, ref localHeaderOffset);
    }

    private static void TakeIfSentinel(ReadOnlySpan<byte> data, scoped ref int cursor, scoped ref long value)
    {
        // Because the cursor moves only when a field is consumed, later fields line up with their
        // true positions.
        if (value != Sentinel32 || cursor + 8 > data.Length) {
            return;
        }
        value = (long)System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(data[cursor..]);
        cursor += 8;
    }
}

[SuppressMessage("Maintainability", "CA1506:Avoid excessive class coupling", Justification = "The parser must compose central-directory, sizing, filename decoding, and ZIP64 extraction stages into a single index.")]
public static class ZipCentralDirectoryParser
{
    private const uint EndOfCentralDirectorySignature = 0x0605_4B50u;
    private const uint Zip64LocatorSignature = 0x0706_4B50u;
    private const uint Zip64EndOfCentralDirectorySignature = 0x0606_4B50u;
    private const uint CentralFileHeaderSignature = 0x0201_4B50u;
    private const int EndOfCentralDirectoryLength = 22;
    private const int Zip64LocatorLength = 20;
    private const int Zip64EndRecordLength = 56;
    private const int CentralFileHeaderLength = 46;
    private const int MaxCommentLength = ushort.MaxValue;
    private const long MaxCentralDirectoryBytes = 268_435_456L;

    public static async System.Threading.Tasks.ValueTask<ZipIndexResult> ParseAsync(Microsoft.Win32.SafeHandles.SafeFileHandle handle, long length, int? filenameCodePage, System.Threading.CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(handle);
        if (length < EndOfCentralDirectoryLength) {
            return ZipIndexResult.Fail(Invariant($"파일이 {length} 바이트뿐이라 EOCD 가 들어갈 수 없다"));
        }
        var end = await FindEndRecordAsync(handle, length, ct).ConfigureAwait(false);
        if (end is null) {
            return ZipIndexResult.Fail("EOCD 서명을 찾지 못했다 (절단되었거나 ZIP 이 아니다)");
        }
        await ApplyZip64Async(handle, end, length, ct).ConfigureAwait(false);
        var resolvedOffset = await ResolveCentralDirectoryOffsetAsync(handle, end, length, ct).ConfigureAwait(false);
        var directory = await ReadDirectoryBytesAsync(handle, resolvedOffset, end, length, ct).ConfigureAwait(false);
        if (directory is null) {
            return ZipIndexResult.Fail(Invariant($"중앙 디렉터리 위치 {resolvedOffset} 가 파일 범위를 벗어난다"));
        }
        return ZipIndexResult.Ok(BuildIndex(ReadEntries(directory), end, resolvedOffset, length, filenameCodePage));
    }

    /// <summary>
    /// The encoding the viewer decodes <paramref name="path"/>'s entry names with, for a
    /// System.IO.Compression reader of the same book that must find the names the viewer shows.
    /// A file that does not parse gets UTF-8, what that reader assumes anyway.
    /// </summary>
    public static System.Text.Encoding NameEncoding(string path)
    {
        using var handle = System.IO.File.OpenHandle(path);
        var parsed = ParseAsync(handle, System.IO.RandomAccess.GetLength(handle), null, default).AsTask().GetAwaiter().GetResult();
        return FilenameDecoder.Resolve(parsed.IsSuccess ? parsed.Index.FilenameEncoding.CodePage : FilenameEncodingDetector.Utf8CodePage);
    }

    private static ZipEntryIndex BuildIndex(System.Collections.Generic.List<ZipEntry> entries, ZipEndRecord end, long resolvedOffset, long length, int? filenameCodePage)
    {
        var byteGroups = new System.Collections.Generic.List<ReadOnlyMemory<byte>>(entries.Count);
        var anyUtf8Flagged = false;
        for (var i = 0; i < entries.Count; i++) {
            byteGroups.Add(entries[i].NameBytes);
            anyUtf8Flagged |= entries[i].IsUtf8Flagged;
        }
        var encoding = FilenameEncodingDetector.Detect(byteGroups, anyUtf8Flagged, filenameCodePage);
        var decoded = new ZipEntry[entries.Count];
        for (var i = 0; i < entries.Count; i++) {
            decoded[i] = entries[i] with { Name = FilenameDecoder.Decode(entries[i].NameBytes.Span, encoding.CodePage) };
        }
        return new ZipEntryIndex {
            Entries = decoded,
            FilenameEncoding = encoding,
            IsZip64 = end.IsZip64,
            IsSpanned = end.IsSpanned || end.DiskNumber != 0 || end.CentralDirectoryDisk != 0,
            EntryOffsetAdjustment = resolvedOffset - end.CentralDirectoryOffset,
            ArchiveLength = length,
            DeclaredEntryCount = end.TotalEntries,
            ArchiveCommentLength = end.CommentLength,
        };
    }

    private static async System.Threading.Tasks.ValueTask<ZipEndRecord?> FindEndRecordAsync(Microsoft.Win32.SafeHandles.SafeFileHandle handle, long length, System.Threading.CancellationToken ct)
    {
        // The record is 22 bytes plus a comment of at most 65535, so its signature can start no
        // further back than 65557 bytes from the end; smaller files are read whole.
        var window = (int)Math.Min(length, EndOfCentralDirectoryLength + MaxCommentLength);
        var tail = new byte[window];
        var tailStart = length - window;
        var read = await OffsetBlockReader.FillAsync(handle, tail, tailStart, ct).ConfigureAwait(false);
        if (read < EndOfCentralDirectoryLength) {
            return null;
        }
        var fallback = -1;
        // Scans backward from the last place a full record fits, so the record nearest the end
        // wins and a signature-like run inside the comment is found only after it.
        for (var position = read - EndOfCentralDirectoryLength; position >= 0; position--) {
            var raw = tail.AsSpan(position);
            if (System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(raw) != EndOfCentralDirectorySignature) {
                continue;
            }
            // Offset 20 is the comment-length field; the locator-length constant happens to equal
            // it.
            var commentLength = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(raw[Zip64LocatorLength..]);
            // A record whose comment runs exactly to the end of the file is taken at once; this
            // rejects signature bytes that appear by chance inside a comment.
            if (position + EndOfCentralDirectoryLength + commentLength == read) {
                return ParseEndRecord(raw, tailStart + position);
            }
            // The first candidate whose comment merely fits is kept in case none ends exactly,
            // which tolerates trailing bytes after the archive.
            if (fallback < 0 && position + EndOfCentralDirectoryLength + commentLength <= read) {
                fallback = position;
            }
        }
        return fallback < 0 ? null : ParseEndRecord(tail.AsSpan(fallback), tailStart + fallback);
    }

    private static ZipEndRecord ParseEndRecord(ReadOnlySpan<byte> raw, long offset) => new() {
        Offset = offset,
        DiskNumber = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(raw[4..]),
        CentralDirectoryDisk = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(raw[6..]),
        TotalEntries = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(raw[10..]),
        CentralDirectorySize = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(raw[12..]),
        CentralDirectoryOffset = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(raw[16..]),
        CommentLength = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(raw[Zip64LocatorLength..]),
    };

    private static async System.Threading.Tasks.ValueTask ApplyZip64Async(Microsoft.Win32.SafeHandles.SafeFileHandle handle, ZipEndRecord end, long length, System.Threading.CancellationToken ct)
    {
        // The ZIP64 locator, when present, sits immediately before the classic end record, so its
        // start is 20 bytes earlier.
        var locatorOffset = end.Offset - Zip64LocatorLength;
        if (locatorOffset < 0) {
            return;
        }
        var locator = new byte[Zip64LocatorLength];
        var read = await OffsetBlockReader.FillAsync(handle, locator, locatorOffset, ct).ConfigureAwait(false);
        if (read < Zip64LocatorLength || System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(locator) != Zip64LocatorSignature) {
            return;
        }
        var recordOffset = System.Buffers.Binary.BinaryPrimitives.ReadInt64LittleEndian(locator.AsSpan(8));
        var totalDisks = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(locator.AsSpan(16));
        // Set before the record check so that a multi-disk locator still marks the archive as
        // spanned even when the ZIP64 record cannot be read.
        if (totalDisks > 1) {
            end.IsSpanned = true;
        }
        // Skip a ZIP64 record that would run past the file; the classic values then stay in force.
        if (recordOffset < 0 || recordOffset + Zip64EndRecordLength > length) {
            return;
        }
        var record = new byte[Zip64EndRecordLength];
        var recordRead = await OffsetBlockReader.FillAsync(handle, record, recordOffset, ct).ConfigureAwait(false);
        if (recordRead < Zip64EndRecordLength || System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(record) != Zip64EndOfCentralDirectorySignature) {
            return;
        }
        end.IsZip64 = true;
        end.TotalEntries = System.Buffers.Binary.BinaryPrimitives.ReadInt64LittleEndian(record.AsSpan(32));
        end.CentralDirectorySize = System.Buffers.Binary.BinaryPrimitives.ReadInt64LittleEndian(record.AsSpan(40));
        end.CentralDirectoryOffset = System.Buffers.Binary.BinaryPrimitives.ReadInt64LittleEndian(record.AsSpan(48));
    }

    private static async System.Threading.Tasks.ValueTask<long> ResolveCentralDirectoryOffsetAsync(Microsoft.Win32.SafeHandles.SafeFileHandle handle, ZipEndRecord end, long length, System.Threading.CancellationToken ct)
    {
        if (await HasCentralSignatureAtAsync(handle, end.CentralDirectoryOffset, length, ct).ConfigureAwait(false)) {
            return end.CentralDirectoryOffset;
        }
        // When the stated offset misses, the directory is assumed to end right where the end
        // record begins; for example, an end record at 5000 with a 600-byte directory gives 4400.
        // This recovers archives with data prepended before them.
        var derived = end.Offset - end.CentralDirectorySize;
        if (await HasCentralSignatureAtAsync(handle, derived, length, ct).ConfigureAwait(false)) {
            return derived;
        }
        return end.CentralDirectoryOffset;
    }

    private static async System.Threading.Tasks.ValueTask<bool> HasCentralSignatureAtAsync(Microsoft.Win32.SafeHandles.SafeFileHandle handle, long offset, long length, System.Threading.CancellationToken ct)
    {
        if (offset < 0 || offset + 4 > length) {
            return false;
        }
        var probe = new byte[4];
        var read = await OffsetBlockReader.FillAsync(handle, probe, offset, ct).ConfigureAwait(false);
        if (read < 4) {
            return false;
        }
        var signature = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(probe);
        // An end-record signature is accepted too, since an empty archive has its end record where
        // the directory would begin.
        return signature == CentralFileHeaderSignature || signature == EndOfCentralDirectorySignature;
    }

    private static async System.Threading.Tasks.ValueTask<byte[]?> ReadDirectoryBytesAsync(Microsoft.Win32.SafeHandles.SafeFileHandle handle, long offset, ZipEndRecord end, long length, System.Threading.CancellationToken ct)
    {
        if (offset < 0 || offset >= length) {
            return null;
        }
        var available = length - offset;
        // A size of zero or one past the end falls back to reading to the end of the file; the
        // entry loop then stops at the first non-header bytes.
        var wanted = end.CentralDirectorySize > 0 ? Math.Min(end.CentralDirectorySize, available) : available;
        // Caps the buffer at 256 MiB so a forged size cannot force an enormous allocation.
        wanted = Math.Min(wanted, MaxCentralDirectoryBytes);
        var buffer = new byte[wanted];
        var read = await OffsetBlockReader.FillAsync(handle, buffer, offset, ct).ConfigureAwait(false);
        // A short read yields only the bytes obtained, so the entry loop never parses zero
        // padding.
        return read == buffer.Length ? buffer : buffer[..read];
    }

    private static System.Collections.Generic.List<ZipEntry> ReadEntries(byte[] directory)
    {
        var entries = new System.Collections.Generic.List<ZipEntry>();
        var position = 0;
        // Parsing stops at the first record that is incomplete or lacks the header signature,
        // returning the entries gathered so far rather than failing.
        while (position + CentralFileHeaderLength <= directory.Length) {
            if (System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(directory.AsSpan(position)) != CentralFileHeaderSignature) {
                break;
            }
            var entry = ParseEntry(directory, ref position);
            if (entry is null) {
                break;
            }
            entries.Add(entry.Value);
        }
        return entries;
    }

    [SuppressMessage("Maintainability", "CA1502:Avoid excessive complexity", Justification = "The central-directory record is decoded in one straight pass.")]
    private static ZipEntry? ParseEntry(byte[] directory, scoped ref int position)
    {
        var header = directory.AsSpan(position, CentralFileHeaderLength);
        var nameLength = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(header[28..]);
        var extraLength = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(header[30..]);
        var commentLength = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(header[32..]);
        var recordLength = CentralFileHeaderLength + nameLength + extraLength + commentLength;
        // The whole record, including name, extra and comment, must fit in the buffer before any
        // variable field is sliced.
        if (position + recordLength > directory.Length) {
            return null;
        }
        var uncompressed = (long)System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(header[24..]);
        var compressed = (long)System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(header[20..]);
        var localOffset = (long)System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(header[42..]);
        // Sizes or offset that equal 0xFFFFFFFF are replaced from the ZIP64 extra field; if there
        // is no such field, the values are left as read.
        Zip64ExtraField.TryApply(directory.AsSpan((position + CentralFileHeaderLength) + nameLength, extraLength), ref uncompressed, ref compressed, ref localOffset);
        // Name starts empty because the encoding can be detected only once every entry's bytes
        // have been seen, in the index builder.
        var entry = new ZipEntry {
            NameBytes = new ReadOnlyMemory<byte>(directory, position + CentralFileHeaderLength, nameLength),
            Name = string.Empty,
            Method = ToKnownMethod(System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(header[10..])),
            Flags = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(header[8..]),
            Crc32 = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(header[16..]),
            CompressedSize = compressed,
            UncompressedSize = uncompressed,
            LocalHeaderOffset = localOffset,
            Modified = ToTimestamp(System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(header[12..]), System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(header[14..])),
        };
        position += recordLength;
        return entry;
    }

    private static DateTimeOffset? ToTimestamp(int dosTime, int dosDate)
    {
        // A date of zero means no timestamp was recorded.
        if (dosDate == 0) {
            return null;
        }
        var year = 1980 + ((dosDate >> 9) & 0x7F);
        var month = (dosDate >> 5) & 0x0F;
        var day = dosDate & 0x1F;
        var hour = (dosTime >> 11) & 0x1F;
        var minute = (dosTime >> 5) & 0x3F;
        // DOS time keeps seconds in two-second units, so 29 becomes 58.
        var second = (dosTime & 0x1F) * 2;
        // Out-of-range fields yield null instead of an exception; checking the month first keeps
        // DaysInMonth from throwing.
        if (month is < 1 or > 12 || day < 1 || hour > 23 || minute > 59 || second > 59 || day > DateTime.DaysInMonth(year, month)) {
            return null;
        }
        // DOS times carry no zone; the value is taken as UTC.
        return new DateTimeOffset(new DateTime(year, month, day, hour, minute, second, DateTimeKind.Utc), TimeSpan.Zero);
    }

    private static ZipCompressionMethod ToKnownMethod(ushort raw) => raw switch {
        0 => ZipCompressionMethod.Stored,
        1 => ZipCompressionMethod.Shrunk,
        6 => ZipCompressionMethod.Imploded,
        8 => ZipCompressionMethod.Deflate,
        9 => ZipCompressionMethod.Deflate64,
        12 => ZipCompressionMethod.Bzip2,
        14 => ZipCompressionMethod.Lzma,
        93 => ZipCompressionMethod.Zstandard,
        95 => ZipCompressionMethod.Xz,
        96 => ZipCompressionMethod.JpegRecompressed,
        97 => ZipCompressionMethod.WavPack,
        98 => ZipCompressionMethod.Ppmd,
        99 => ZipCompressionMethod.AesEncrypted,
        _ => ZipCompressionMethod.Unknown,
    };

    private static string Invariant(FormattableString text) => FormattableString.Invariant(text);
}

/// <summary>The end-of-central-directory record, widened by ZIP64 data where present.</summary>
internal sealed class ZipEndRecord
{
    public long Offset { get; init; }
    public int DiskNumber { get; init; }
    public int CentralDirectoryDisk { get; init; }
    public long TotalEntries { get; set; }
    public long CentralDirectorySize { get; set; }
    public long CentralDirectoryOffset { get; set; }
    public int CommentLength { get; init; }
    public bool IsZip64 { get; set; }
    public bool IsSpanned { get; set; }
}


/// <summary>One central-directory record.</summary>
/// <param name="NameBytes">Raw filename bytes, a slice of the central-directory buffer.</param>
/// <param name="Name">The filename decoded with the archive's detected encoding.</param>
/// <param name="Method">The compression method.</param>
/// <param name="Flags">The general-purpose bit flags, kept raw because they drive decode decisions.</param>
/// <param name="Crc32">The CRC-32 of the plain bytes.</param>
/// <param name="CompressedSize">Octets of compressed data following the local header.</param>
/// <param name="UncompressedSize">The size of the data once decompressed.</param>
/// <param name="LocalHeaderOffset">Where this entry's local header begins, after ZIP64 extraction and before any span adjustment.</param>
/// <param name="Modified">The last-modified time decoded from DOS fields, or null when the fields were unusable.</param>
public readonly record struct ZipEntry
{
    public required ReadOnlyMemory<byte> NameBytes { get; init; }
    public required string Name { get; init; }
    public required ZipCompressionMethod Method { get; init; }
    public required ushort Flags { get; init; }
    public required uint Crc32 { get; init; }
    public required long CompressedSize { get; init; }
    public required long UncompressedSize { get; init; }
    public required long LocalHeaderOffset { get; init; }
    public required DateTimeOffset? Modified { get; init; }

    /// <summary>Whether the general-purpose flag declares the filename as UTF-8.</summary>
    public bool IsUtf8Flagged => (Flags & 0x0800) != 0;

    /// <summary>Whether the entry's data is encrypted.</summary>
    public bool IsEncrypted => (Flags & 0x0001) != 0;

    /// <summary>Whether CRC and size follow the data rather than the local header.</summary>
    public bool HasDataDescriptor => (Flags & 0x0008) != 0;

    /// <summary>Whether the entry is a directory, which carries no data to decompress.</summary>
    public bool IsDirectory => Name.Length > 0 && Name[^1] == '/';
}
