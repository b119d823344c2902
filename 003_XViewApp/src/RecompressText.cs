/*
 * Turns recompression outcomes into Korean user messages: each listed RecompressRefusal gets its
 * own sentence, any other value falls back to a generic one, and a finished file is reported by
 * its name and size.
 */
using XView.Core.Raster;

namespace XView.App;

/// <summary>
/// The done message shows only the file's name, not its folder, with the byte count formatted by
/// ByteText.Describe.
/// </summary>
internal static class RecompressText
{
    /// <summary>왜 이 파일은 다시 압축할 수 없는지.</summary>
    internal static string Describe(RecompressRefusal refusal) => refusal switch
    {
        RecompressRefusal.Unreadable => "TIFF 로 읽을 수 없는 파일이라 다시 압축할 수 없습니다.",
        RecompressRefusal.NotTiled => "타일로 나뉘지 않은 TIFF 라 다시 압축할 수 없습니다.",
        RecompressRefusal.UnsupportedTiles => "이 TIFF 의 타일 압축 방식은 다시 압축할 수 없습니다.",
        RecompressRefusal.UnsupportedPixels => "이 TIFF 의 픽셀 형식은 다시 압축할 수 없습니다.",
        RecompressRefusal.OversizedStrips => "띠가 너무 큰 TIFF 라 다시 압축할 수 없습니다.",
        _ => "다시 압축할 수 없는 파일입니다.",
    };

    /// <summary>다 쓴 결과 파일의 이름과 크기.</summary>
    internal static string DescribeDone(string path, long bytes) =>
        $"다시 압축했습니다: {Path.GetFileName(path)} ({ByteText.Describe(bytes)})";
}
