using XView.Abstractions;
using XView.Core.Codecs;

namespace XView.Core.Raster;

/// <summary>
/// 파일을 여는 팩토리 — 앞머리 서명이 TIFF 면 <see cref="TiffRasterReader"/>, 아니면 코덱 리더로 연다.
/// 실패는 예외 대신 <see cref="RasterOpenResult.Fail"/> 로 답한다.
/// </summary>
public static class RasterReaderFactory
{
    public static RasterOpenResult Open(string path, IDecoderRegistry decoders) =>
        Open(path, decoders, RasterReadConcurrency.Default);

    /// <summary>
    /// 읽기 병렬도까지 고르는 열기 — 현장 검증·회귀 검사용 진입점. 뷰어 경로는 기본값 <see cref="RasterReadConcurrency.Default"/> 그대로다.
    /// </summary>
    public static RasterOpenResult Open(string path, IDecoderRegistry decoders, RasterReadConcurrency concurrency)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        ArgumentNullException.ThrowIfNull(decoders);

        // Twelve bytes are read for the signature check; a shorter file passes the shorter span.
        Span<byte> probe = stackalloc byte[ImageSignature.MaxLength];
        long fileBytes;

        try
        {
            var file = new FileInfo(path);

            if (!file.Exists)
            {
                return RasterOpenResult.Fail(RasterError.NotFound, path);
            }

            // The length is taken before opening and is passed to the codec reader.
            fileBytes = file.Length;

            using var stream = File.OpenRead(path);
            var probed = stream.ReadAtLeast(probe, probe.Length, throwOnEndOfStream: false);
            probe = probe[..probed];
        }
        catch (IOException ex)
        {
            return RasterOpenResult.Fail(RasterError.IoFailure, ex.Message);
        }
        catch (UnauthorizedAccessException ex)
        {
            return RasterOpenResult.Fail(RasterError.IoFailure, ex.Message);
        }

        // Anything the signature does not identify as TIFF, including empty or unknown files, goes
        // to the codec reader, which reports the failure.
        if (ImageSignature.Identify(probe) != ImageFormatHint.Tiff)
        {
            return CodecRasterReader.Open(path, fileBytes, decoders);
        }

        // Only the TIFF reader receives the concurrency plan.
        return TiffRasterReader.Open(path, concurrency);
    }
}
