/*
 * Reads PNG structure from raw bytes. TryRead validates the signature and IHDR, then Walk steps
 * chunk by chunk, recording the palette position, the first IDAT body offset, the IDAT count and
 * total length, and whether tRNS, acTL or eXIf appear. Gather later starts from that first IDAT
 * offset and copies IDAT bodies in file order into one contiguous buffer for decompression. Both
 * walks stop at IEND or at the first chunk whose declared length runs past the data.
 */
using System.Buffers.Binary;
using XView.Abstractions;

namespace XView.Core.Codecs;

/// PNG 의 덩이(chunk)만 훑는다. 픽셀을 풀지 않으므로 값이 거의 공짜다.
/// IDAT 가 대개 한 덩이라도 멀티 IDAT 까지 처리해야 라이브러리별 파일을 받아 줄 수 있다.
internal static class PngChunkReader
{
    private const int FirstChunkOffset = 8;
    private const int ChunkOverhead = 12;   // 길이 + 유형 + CRC

    /// IHDR 본문 길이: 두 크기(8) + 비트·형식·압축·필터·인터레이스(5) = 13.
    private const int HeaderChunkLength = 13;

    /// <summary>
    /// Chunk types are four ASCII bytes read as a big-endian uint, so each constant is its type
    /// name's bytes.
    /// </summary>
    private const uint Ihdr = 0x49484452;    // "IHDR"
    private const uint Plte = 0x504C5445;    // "PLTE"
    private const uint Idat = 0x49444154;    // "IDAT"
    private const uint Iend = 0x49454E44;    // "IEND"
    private const uint Trns = 0x74524E53;    // "tRNS"
    private const uint Actl = 0x6163544C;    // "acTL" — 동영상형 PNG
    private const uint Exif = 0x65584966;    // "eXIf"

    public static bool TryRead(ReadOnlySpan<byte> data, out PngLayout layout)
    {
        layout = default;

        // 시그니처 8 + IHDR(12+13)를 받아야 크기를 읽는다. 덩이 머리 12바이트만으로는 모자라다.
        if (data.Length < FirstChunkOffset + ChunkOverhead + HeaderChunkLength ||
            ImageSignature.Identify(data) != ImageFormatHint.Png)
        {
            return false;
        }

        // IHDR must be the first chunk, with its length field at 8 and its type at 12, so its body
        // starts at 16.
        if (ReadUInt32(data, FirstChunkOffset) != HeaderChunkLength || ReadUInt32(data, 12) != Ihdr)
        {
            return false;
        }

        ReadOnlySpan<byte> header = data.Slice(16, HeaderChunkLength);
        // Values of 2^31 or more turn negative in the int cast and are rejected below along with
        // zero.
        int width = (int)ReadUInt32(header, 0);
        int height = (int)ReadUInt32(header, 4);
        if (width <= 0 || height <= 0)
        {
            return false;
        }

        layout = Walk(data, width, height, header);
        return true;
    }

    /// IDAT 들을 이어 붙여 compressed 에 넣는다. 쓴 바이트 수를 돌려준다.
    /// 덩이 길이 필드가 둘레를 넘겨도 범위 밖을 읽지 않는다.
    public static int Gather(ReadOnlySpan<byte> data, in PngLayout layout, Span<byte> destination)
    {
        if (layout.FirstIdatOffset < 0)
        {
            return 0;
        }

        int written = 0;
        // FirstIdatOffset points at the chunk body, so stepping back 8 bytes over the length and
        // type fields reaches the chunk start.
        int offset = layout.FirstIdatOffset - FirstChunkOffset;
        while (offset + ChunkOverhead <= data.Length)
        {
            uint length = ReadUInt32(data, offset);
            uint type = ReadUInt32(data, offset + 4);
            int body = offset + 8;
            // The first check keeps (int)length non-negative; any chunk whose body would pass the
            // end of the data stops the walk instead of being read.
            if (length > int.MaxValue - ChunkOverhead || body + (int)length > data.Length)
            {
                break;
            }

            if (type == Idat)
            {
                // Copying is clamped to the space left: IDATs of 100 and 50 bytes copied into a
                // 120-byte destination write 100, then 20, and stop.
                int copy = Math.Min((int)length, destination.Length - written);
                data.Slice(body, copy).CopyTo(destination.Slice(written));
                written += copy;
                if (written >= destination.Length)
                {
                    break;
                }
            }
            else if (type == Iend)
            {
                break;
            }

            // Non-IDAT chunks found between IDATs are stepped over rather than ending the gather.
            offset = body + (int)length + 4;   // + CRC
        }

        return written;
    }

    /// 덩이를 걸으며 팔레트 위치, IDAT 길이 합과 부가 기능 유무만 센다.
    private static PngLayout Walk(ReadOnlySpan<byte> data, int width, int height, ReadOnlySpan<byte> header)
    {
        int palette = -1;
        int paletteLength = 0;
        int firstIdat = -1;
        int idatCount = 0;
        long idatTotal = 0;
        bool hasTransparency = false;
        bool hasAnimation = false;
        bool hasExif = false;

        // Walking starts at 33, right after the IHDR chunk and its CRC.
        int offset = FirstChunkOffset + ChunkOverhead + HeaderChunkLength;
        while (offset + ChunkOverhead <= data.Length)
        {
            uint length = ReadUInt32(data, offset);
            uint type = ReadUInt32(data, offset + 4);
            int body = offset + 8;
            if (length > int.MaxValue - ChunkOverhead || body + (int)length > data.Length)
            {
                break;
            }

            switch (type)
            {
                case Plte:
                    // A repeated PLTE overwrites the earlier position.
                    palette = body;
                    paletteLength = (int)length;
                    break;
                case Idat:
                    if (firstIdat < 0)
                    {
                        firstIdat = body;
                    }

                    idatCount++;
                    idatTotal += length;
                    break;
                case Trns:
                    hasTransparency = true;
                    break;
                case Actl:
                    hasAnimation = true;
                    break;
                case Exif:
                    hasExif = true;
                    break;
            }

            if (type == Iend)
            {
                break;
            }

            offset = body + (int)length + 4;
        }

        // IHDR body bytes 8, 9 and 12 are the bit depth, color type and interlace method.
        return new PngLayout(
            width,
            height,
            header[8],
            header[9],
            header[12],
            palette,
            paletteLength,
            firstIdat,
            idatCount,
            idatTotal,
            hasTransparency,
            hasAnimation,
            hasExif);
    }

    private static uint ReadUInt32(ReadOnlySpan<byte> data, int offset)
    {
        return BinaryPrimitives.ReadUInt32BigEndian(data.Slice(offset, 4));
    }
}
