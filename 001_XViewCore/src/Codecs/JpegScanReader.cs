using XView.Abstractions;

namespace XView.Core.Codecs;

/// 점진 JPEG 마커열을 훑어 첫 스캔의 끝을 찾는다.
/// 스캔 시작(SOS) 바로 뒤의 엔트로피 구간만 지나면 되므로, 내용은 전혀 해독하지 않는다.
public static class JpegScanReader
{
    private const byte StartOfScan = 0xDA;

    public static JpegScanLayout Read(ReadOnlySpan<byte> data)
    {
        // The frame header is found within 128 KiB, but the scan boundary search below is not
        // bounded that way.
        if (!JpegFrameHeader.TryRead(data, out bool isProgressive, out _) || !isProgressive)
        {
            return JpegScanLayout.None;
        }

        return new JpegScanLayout(true, FindFirstScanEnd(data));
    }

    private static int FindFirstScanEnd(ReadOnlySpan<byte> data)
    {
        int offset = 2;
        while (offset + 3 < data.Length)
        {
            if (data[offset] != 0xFF)
            {
                return 0;
            }

            byte marker = data[offset + 1];
            if (marker == 0xFF)
            {
                offset++;
                continue;
            }

            // D8 and D9 (SOI, EOI) are also taken as lengthless here, along with TEM and RST.
            if (marker == 0x01 || (marker >= 0xD0 && marker <= 0xD9))
            {
                offset += 2;
                continue;
            }

            int length = (data[offset + 2] << 8) | data[offset + 3];
            if (length < 2)
            {
                return 0;
            }

            if (marker == StartOfScan)
            {
                // The entropy data starts immediately after the SOS header, which is 2 + length
                // bytes past the marker.
                return FindEntropyEnd(data, offset + 2 + length);
            }

            offset += 2 + length;
        }

        return 0;
    }

    /// 엔트로피 바이트는 바이트 채움(FF 00)과 RST 마커(FF D0~D7)만 섞어 둔다.
    /// 그 외의 FF xx 는 다음 마커, 즉 이 스캔의 끝이다.
    private static int FindEntropyEnd(ReadOnlySpan<byte> data, int start)
    {
        for (int offset = start; offset + 1 < data.Length; offset++)
        {
            if (data[offset] != 0xFF)
            {
                continue;
            }

            byte next = data[offset + 1];
            if (next == 0x00 || (next >= 0xD0 && next <= 0xD7))
            {
                continue;
            }

            return offset;
        }

        // No ending marker means a truncated scan, which is reported as not found (0), not as the
        // end of the data.
        return 0;
    }
}
