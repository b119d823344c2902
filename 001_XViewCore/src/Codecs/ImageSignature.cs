using XView.Abstractions;

namespace XView.Core.Codecs;

public static class ImageSignature
{
    /// <summary>
    /// Longest prefix any check reads: RIFF size plus the WEBP tag end at byte 12, so a caller
    /// needs no more than this many header bytes.
    /// </summary>
    public const int MaxLength = 12;

    private static ReadOnlySpan<byte> PngMagic =>
        [0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A];
    private static ReadOnlySpan<byte> RiffMagic => "RIFF"u8;
    private static ReadOnlySpan<byte> WebPMagic => "WEBP"u8;
    private static ReadOnlySpan<byte> GifMagic => "GIF8"u8;

    /// 머리말 바이트로 포맷을 판별한다. 부족하면 Unknown.
    public static ImageFormatHint Identify(ReadOnlySpan<byte> header)
    {
        if (header.Length >= 8 && header[..8].SequenceEqual(PngMagic))
        {
            return ImageFormatHint.Png;
        }

        // JPEG is matched on SOI (FF D8) followed by the FF that starts the next marker, so three
        // bytes are enough.
        if (header.Length >= 3 && header[0] == 0xFF && header[1] == 0xD8 && header[2] == 0xFF)
        {
            return ImageFormatHint.Jpeg;
        }

        if (header.Length >= MaxLength && header[..4].SequenceEqual(RiffMagic) && header[8..12].SequenceEqual(WebPMagic))
        {
            return ImageFormatHint.WebP;
        }

        // Only "GIF87a" and "GIF89a" pass; any other fifth byte after "GIF8" stays Unknown.
        if (header.Length >= 6 && header[..4].SequenceEqual(GifMagic) &&
            (header[4] == '7' || header[4] == '9') && header[5] == 'a')
        {
            return ImageFormatHint.Gif;
        }

        // TIFF is checked last and also returns Unknown for headers shorter than four bytes.
        return IsTiff(header) ? ImageFormatHint.Tiff : ImageFormatHint.Unknown;
    }

    /// "II 42" / "MM 42" 로 시작하는 TIFF.
    /// 빅/리틀 엔디언 두 형태와 BigTIFF 표시 43 을 받는다.
    /// 리틀엔디언은 "II 2A 00", 빅엔디언은 "MM 00 2A" 로 바이트 순서가 갈린다.
    private static bool IsTiff(ReadOnlySpan<byte> header)
    {
        if (header.Length < 4)
        {
            return false;
        }

        byte first = header[0];
        byte second = header[1];
        if (first == 'I' && second == 'I')
        {
            byte third = header[2];
            // Accepts 42 for classic TIFF and 43 for BigTIFF; the little-endian form puts the zero
            // in the fourth byte.
            return (third == 42 || third == 43) && header[3] == 0;
        }

        if (first == 'M' && second == 'M')
        {
            // Big-endian puts the zero high byte first, so "MM 2A 00" is rejected.
            if (header[2] == 0)
            {
                byte fourth = header[3];
                return fourth == 42 || fourth == 43;
            }

            return false;
        }

        return false;
    }

    /// 인터레이스 PNG 여부 — 풀버퍼 디코드 경로의 보조 신호.
    public static bool IsInterlacedPng(ReadOnlySpan<byte> data)
    {
        // 시그니처 8 + 덩이 머리 8 + IHDR 앞 12 바이트 뒤, 인덱스 28 이 인터레이스 바이트
        return data.Length > 28 && Identify(data) == ImageFormatHint.Png && data[28] != 0;
    }
}
