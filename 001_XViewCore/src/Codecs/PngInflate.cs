using System.Runtime.InteropServices;
using XView.Abstractions;
using XView.Native;

namespace XView.Core.Codecs;

/// IDAT 의 zlib 한 줄기를 한 번에 푼다.
/// 스트리밍이 필요하지 않은 이유: 행 필터 복원이 이웃 행을 요구해서 결국 전부 메모리로 받아 가야 한다.
internal static class PngInflate
{
    private const int Success = 0;   // libdeflate: SUCCESS
    private const int BadData = 1;   // libdeflate: BAD_DATA
    // 비손실 압축이라 풀린 길이가 곧 원본 길이다. 출력이 모자라면 파일이 깨졌거나 잘린 것이다.
    private const int ShortOutput = 2;   // libdeflate: SHORT_OUTPUT

    public static DecodeError Full(
        ReadOnlySpan<byte> compressed,
        Span<byte> destination)
    {
        // An empty stream or target can never match the exact length demanded below.
        if (compressed.IsEmpty || destination.IsEmpty)
        {
            return DecodeError.Corrupt;
        }

        // A decompressor is allocated and freed on each call, so nothing is shared between
        // threads.
        IntPtr handle = LibDeflate.AllocateDecompressor();
        if (handle == IntPtr.Zero)
        {
            return DecodeError.OutOfMemory;
        }

        try
        {
            nuint written = 0;
            int status = LibDeflate.ZlibDecompress(
                handle,
                ref MemoryMarshal.GetReference(compressed),
                (nuint)compressed.Length,
                ref MemoryMarshal.GetReference(destination),
                (nuint)destination.Length,
                out written);

            return status switch
            {
                // 캔버스 전체를 다 받지 못했다면 깨진 파일이다. 덜 푼 채로 넘기지 않는다.
                Success => written == (nuint)destination.Length ? DecodeError.None : DecodeError.Corrupt,
                BadData => DecodeError.Corrupt,
                ShortOutput => DecodeError.Corrupt,
                _ => DecodeError.Corrupt
            };
        }
        finally
        {
            LibDeflate.FreeDecompressor(handle);
        }
    }
}
