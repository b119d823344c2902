namespace XView.Abstractions;

/// <summary>페이지 이름이나 바이트 맥락에서 추정한 이미지 형식 분류다.</summary>
public enum ImageFormatHint
{
    /// <summary>
    /// Unknown means the type must be found by probing the bytes.
    /// </summary>
    Unknown,
    Jpeg,
    Png,
    WebP,
    Gif,
    Bmp,
    Tiff,
    Avif,
    Heif,
    Jxl
}
