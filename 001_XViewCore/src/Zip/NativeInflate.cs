using System;
using System.Runtime.InteropServices;
using XView.Abstractions;
using XView.Native;

namespace XView.Core.Zip;

/// <summary>A single-shot raw Deflate inflate over libdeflate.</summary>
/// <remarks>
/// libdeflate is one-shot by design: it takes the whole compressed buffer and the whole destination and returns once.
/// </remarks>
internal static class NativeInflate
{
    // Return codes of the native decompress call: 0 success, 1 bad data, 2 short output.
    private const int Success = 0;
    private const int BadData = 1;
    private const int ShortOutput = 2;

    public static SourceError Full(byte[] compressed, int compressedLength, Span<byte> destination)
    {
        ArgumentNullException.ThrowIfNull(compressed);
        // An empty input or destination cannot describe a valid entry, so it is reported as
        // Corrupt before anything is allocated.
        if (compressedLength <= 0 || destination.IsEmpty) {
            return SourceError.Corrupt;
        }
        var decompressor = LibDeflate.AllocateDecompressor();
        if (decompressor == 0) {
            return SourceError.TooLarge;
        }
        try {
            var rc = LibDeflate.DeflateDecompress(decompressor, ref MemoryMarshal.GetReference(compressed.AsSpan(0, compressedLength)), (nuint)compressedLength, ref MemoryMarshal.GetReference(destination), (nuint)destination.Length, out var actual);
            return rc switch {
                // A success that did not fill the destination is a wrong uncompressed size, also reported as Corrupt.
                Success => (nint)actual == destination.Length ? SourceError.None : SourceError.Corrupt,
                BadData => SourceError.Corrupt,
                ShortOutput => SourceError.Corrupt,
                _ => SourceError.Corrupt,
            };
        } finally {
            // Freed on every path, including exceptions thrown by the native call.
            LibDeflate.FreeDecompressor(decompressor);
        }
    }

    /// <summary>
    /// CRC-32 of empty data is zero, so the native call is skipped.
    /// </summary>
    public static uint Crc32(ReadOnlySpan<byte> data) => data.IsEmpty ? 0 : LibDeflate.Crc32(0, ref MemoryMarshal.GetReference(data), (nuint)data.Length);
}
