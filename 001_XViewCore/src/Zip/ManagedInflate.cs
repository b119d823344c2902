using System.IO.Compression;
using XView.Abstractions;

namespace XView.Core.Zip;

/// <summary>
/// The managed whole-entry inflate, run only when libdeflate is unavailable or declines an input —
/// a performance degradation, never a failure.
/// </summary>
/// <remarks>
/// The methods here keep the <i>fill</i> separate from the <i>reporting</i> so a fail-fast policy
/// (<see cref="Full"/>) and a salvage policy (<see cref="Prefix"/>) share one inflate.
/// </remarks>
internal static class ManagedInflate
{
    /// <summary>
    /// Inflates an entry in one call under a known uncompressed size. The fill runs to exhaustion rather
    /// than "once", since a single read can come up short.
    /// </summary>
    public static SourceError Full(byte[] compressed, int compressedLength, Span<byte> destination)
    {
        ArgumentNullException.ThrowIfNull(compressed);

        int filled = 0;
        try
        {
            // Output past destination.Length is never read, so a stream that inflates to more than
            // the buffer still reports None.
            return FillFrom(compressed, compressedLength, destination, ref filled) < destination.Length
                ? SourceError.Truncated
                : SourceError.None;
        }
        catch (InvalidDataException)
        {
            // Only InvalidDataException is mapped here, and any other exception propagates.
            return SourceError.Corrupt;
        }
    }

    /// <summary>
    /// Inflates what <i>can</i> be inflated and reports how much. The count of bytes written is the
    /// salvage commitment, so it is returned as measured.
    /// </summary>
    public static int Prefix(byte[] compressed, int compressedLength, Span<byte> destination)
    {
        ArgumentNullException.ThrowIfNull(compressed);

        int filled = 0;
        try
        {
            // filled is passed by ref, so bytes counted before an InvalidDataException survive the
            // throw even though this assignment is skipped.
            filled = FillFrom(compressed, compressedLength, destination, ref filled);
        }
        catch (InvalidDataException)
        {
            // Keeps whatever was written before the stream went bad.
        }

        return filled;
    }

    private static int FillFrom(byte[] compressed, int compressedLength, Span<byte> destination, ref int filled)
    {
        // A MemoryStream over the managed array feeding a DeflateStream the local disposes.
        using MemoryStream source = new(compressed, 0, compressedLength, writable: false);
        using DeflateStream inflater = new(source, CompressionMode.Decompress);

        while (filled < destination.Length)
        {
            int read = inflater.Read(destination[filled..]);
            // A zero read means the stream ended before the buffer filled.
            if (read is 0)
                break;

            filled += read;
        }

        return filled;
    }
}
