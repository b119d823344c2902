namespace XView.Core.Codecs;

/// JPEG 마커열 훑기 — 순차 / 점진 분별. 픽셀값을 해독하지 않는다.
public static class JpegProfile
{
    /// 마커열은 앞쪽에 있다. 진짜 파일에서 마커는 수 KB 안에, EXIF 를 품어도 64 KB 안에 있다.
    private const int MaxHeaderBytes = 4 * 1024 * 1024;

    /// 길이 필드로 구간을 건너뛰며 첫 프레임 시작 마커를 찾는다.
    public static JpegScanMode Read(ReadOnlySpan<byte> data)
    {
        if (data.Length < 4 || data[0] != 0xFF || data[1] != 0xD8)
        {
            return JpegScanMode.Unknown;
        }

        int limit = Math.Min(data.Length, MaxHeaderBytes);
        int offset = 2;

        // offset + 3 < limit keeps both length bytes inside the bounded range before they are
        // read.
        while (offset + 3 < limit)
        {
            if (data[offset] != 0xFF)
            {
                return JpegScanMode.Unknown;
            }

            byte marker = data[offset + 1];
            if (marker == 0xFF)
            {
                offset++;
                continue;
            }

            // Baseline and extended sequential Huffman.
            if (marker is 0xC0 or 0xC1)
            {
                return JpegScanMode.Sequential;
            }

            // Only Huffman progressive is reported; the other progressive SOF codes fall through
            // to the length skip.
            if (marker == 0xC2)
            {
                return JpegScanMode.Progressive;
            }

            // C3·C5~C7·C9~CF(차분·산술·무손실)는 여기서 판별하지 않는다.
            // C0·C1 만 순차로 친다.
            if (marker == 0xDA)
            {
                return JpegScanMode.Unknown;
            }

            if (marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7))
            {
                // 독립 바이트 마커와 RST는 길이 필드가 없다
                offset += 2;
                continue;
            }

            // A segment is skipped by its length even when that reaches past limit; the loop
            // condition then ends the walk.
            int length = (data[offset + 2] << 8) | data[offset + 3];
            if (length < 2)
            {
                return JpegScanMode.Unknown;
            }

            offset += 2 + length;
        }

        return JpegScanMode.Unknown;
    }
}
