/*
 * Records how a translation call ended and picks file extensions for its output. TranslateResult
 * carries either an output path or an error with detail. ForBook keeps ZIP and CBZ and turns other
 * books into CBZ. ForResponse takes the extension from the response file name first, then from the
 * media type, then from the caller's fallback.
 */
using System.IO;

namespace XView.App.Translate;

/// <summary>번역 호출 하나의 끝. 성공이면 번역본이 디스크에 있다.</summary>
internal sealed record TranslateResult(TranslateError Error, string? OutputPath, string Detail)
{
    /// <summary>
    /// Both checks are needed: a None error with a null path still counts as a failure.
    /// </summary>
    internal bool IsSuccess => Error == TranslateError.None && OutputPath is not null;

    internal static TranslateResult Success(string outputPath)
        => new(TranslateError.None, outputPath, string.Empty);

    internal static TranslateResult Failure(TranslateError error, string detail)
        => new(error, null, detail ?? string.Empty);
}

internal static class TranslateResultExtension
{
    /// <summary>번역본이 책으로도 읽히게 압축 문서 확장자로 — ZIP·CBZ 는 그대로.</summary>
    internal static string ForBook(string originalPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(originalPath);

        var extension = Path.GetExtension(originalPath);
        // Example: vol1.ZIP keeps .ZIP with its case, while vol1.rar gives .cbz.
        return string.Equals(extension, ".zip", StringComparison.OrdinalIgnoreCase)
            || string.Equals(extension, ".cbz", StringComparison.OrdinalIgnoreCase)
            ? extension
            : ".cbz";
    }

    /// <summary>
    /// 내려 받은 번역본의 파일 확장자. 응답 헤더에 실린 이름을 우선 쓰고, 없으면 미디어 타입을 본다.
    /// </summary>
    internal static string ForResponse(string? dispositionFileName, string? mediaType, string fallback)
    {
        // attachment; filename="page.png" — 따옴표와 경로는 떼고 확장자만 본다.
        var fromDisposition = string.IsNullOrWhiteSpace(dispositionFileName)
            ? null
            : Known(Path.GetExtension(dispositionFileName.Trim().Trim('"')));
        if (fromDisposition is not null)
        {
            return fromDisposition;
        }

        // Example: a file name of page.gif is not recognised, so a media type of image/jpeg then
        // yields .jpg. If neither is recognised, the fallback is returned unchanged.
        var fromMediaType = mediaType?.Trim().ToUpperInvariant() switch
        {
            "IMAGE/PNG" => ".png",
            "IMAGE/JPEG" or "IMAGE/JPG" => ".jpg",
            "IMAGE/WEBP" => ".webp",
            "IMAGE/BMP" or "IMAGE/X-MS-BMP" => ".bmp",
            "APPLICATION/ZIP" or "APPLICATION/X-ZIP-COMPRESSED" => ".zip",
            _ => null,
        };
        return fromMediaType ?? fallback;
    }

    private static string? Known(string? extension)
    {
        // Unlike the media-type table, .jpeg keeps its own spelling here.
        return extension?.ToUpperInvariant() switch
        {
            ".PNG" => ".png",
            ".JPG" => ".jpg",
            ".JPEG" => ".jpeg",
            ".WEBP" => ".webp",
            ".BMP" => ".bmp",
            ".ZIP" => ".zip",
            _ => null,
        };
    }
}
