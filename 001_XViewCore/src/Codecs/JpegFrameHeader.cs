/*
 * Finds the first JPEG frame header by skipping length-prefixed marker segments, then reports
 * whether it is progressive and how many components it has, decoding no pixels. CoefficientBytes
 * turns those results and the image size into a byte estimate that is zero unless the frame is
 * progressive and the size is valid.
 */
using XView.Abstractions;

namespace XView.Core.Codecs;

public static class JpegFrameHeader
{
    private const int MaxScanBytes = 128 * 1024;

    public static bool TryRead(ReadOnlySpan<byte> data, out bool isProgressive, out int componentCount)
    {
        isProgressive = false;
        componentCount = 0;

        if (ImageSignature.Identify(data) != ImageFormatHint.Jpeg)
        {
            return false;
        }

        int offset = 2;
        // Only the first 128 KiB is searched; a frame header beyond it yields false.
        int limit = Math.Min(data.Length, MaxScanBytes);
        while (offset + 4 <= limit)
        {
            if (data[offset] != 0xFF)
            {
                return false;
            }

            byte marker = data[offset + 1];
            if (marker == 0xFF)
            {
                offset++;
                continue;
            }

            if (IsFrameStart(marker))
            {
                return TryReadFrame(data, offset, limit, marker, out isProgressive, out componentCount);
            }

            if (marker == 0xDA)
            {
                return false;
            }

            // Segment lengths are big-endian and include their own two bytes, so anything below 2
            // is invalid and the next marker sits at offset + 2 + length.
            int length = (data[offset + 2] << 8) | data[offset + 3];
            if (length < 2)
            {
                return false;
            }

            offset += 2 + length;
        }

        return false;
    }

    public static long CoefficientBytes(in PageDimensions size, bool isProgressive, int componentCount)
    {
        if (!isProgressive || componentCount <= 0 || !size.IsValid)
        {
            return 0L;
        }

        // Two bytes per coefficient per component: 1000 × 800 × 3 components gives 4,800,000.
        return (long)size.Width * size.Height * componentCount * 2;
    }

    private static bool IsFrameStart(byte marker)
    {
        return marker is >= 0xC0 and <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC;
    }

    private static bool TryReadFrame(
        ReadOnlySpan<byte> data,
        int offset,
        int limit,
        byte marker,
        out bool isProgressive,
        out int componentCount)
    {
        isProgressive = false;
        componentCount = 0;
        if (offset + 10 > limit)
        {
            return false;
        }

        // Offset + 9 skips the marker, length, precision, height and width to reach the component
        // count.
        componentCount = data[offset + 9];
        if (componentCount <= 0)
        {
            return false;
        }

        // C2, C6, CA and CE are the progressive frame types.
        isProgressive = marker is 0xC2 or 0xC6 or 0xCA or 0xCE;
        return true;
    }
}
