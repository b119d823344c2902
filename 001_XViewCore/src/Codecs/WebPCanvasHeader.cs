using System.Buffers.Binary;
using XView.Abstractions;

namespace XView.Core.Codecs;

/// <summary>
/// WebP 의 첫 덩이(VP8X·VP8·VP8L)에서 캔버스 크기와 알파를 읽는다. Skia 가 코덱을 만들지 못하는
/// 입력(앞부분만 있는 파일 등)에서도 크기를 답하기 위한 것이다.
/// </summary>
internal static class WebPCanvasHeader
{
    /// <summary>RIFF header (12) + chunk header (8) + the first 10 bytes of the chunk body.</summary>
    private const int MinLength = 30;

    public static bool TryRead(ReadOnlySpan<byte> data, out ImageInfo info)
    {
        info = default;
        if (data.Length < MinLength || ImageSignature.Identify(data) != ImageFormatHint.WebP)
        {
            return false;
        }

        ReadOnlySpan<byte> chunk = data.Slice(12, 4);
        ReadOnlySpan<byte> body = data[20..];
        int width;
        int height;
        bool alpha;
        if (chunk.SequenceEqual("VP8X"u8))
        {
            // Flags byte, three reserved bytes, then 24-bit canvas width-1 and height-1.
            alpha = (body[0] & 0x10) != 0;
            width = 1 + (body[4] | (body[5] << 8) | (body[6] << 16));
            height = 1 + (body[7] | (body[8] << 8) | (body[9] << 16));
        }
        else if (chunk.SequenceEqual("VP8 "u8))
        {
            // 3-byte frame tag, start code 9D 01 2A, then 14-bit width and height (the top two
            // bits are the scale).
            if (body[3] != 0x9D || body[4] != 0x01 || body[5] != 0x2A)
            {
                return false;
            }

            width = BinaryPrimitives.ReadUInt16LittleEndian(body[6..]) & 0x3FFF;
            height = BinaryPrimitives.ReadUInt16LittleEndian(body[8..]) & 0x3FFF;
            alpha = false;
        }
        else if (chunk.SequenceEqual("VP8L"u8))
        {
            // Signature 0x2F, then 14 bits width-1, 14 bits height-1 and the alpha-is-used bit.
            if (body[0] != 0x2F)
            {
                return false;
            }

            uint bits = BinaryPrimitives.ReadUInt32LittleEndian(body[1..]);
            width = 1 + (int)(bits & 0x3FFF);
            height = 1 + (int)((bits >> 14) & 0x3FFF);
            alpha = ((bits >> 28) & 1) != 0;
        }
        else
        {
            return false;
        }

        var size = new PageDimensions(width, height);
        if (!size.IsValid)
        {
            return false;
        }

        // The frame count of an animation is not in the first chunk, so the still-image count is
        // reported.
        info = new ImageInfo(size, alpha, ImageFormatHint.WebP, ImageOrientation.Normal, 1);
        return true;
    }
}
