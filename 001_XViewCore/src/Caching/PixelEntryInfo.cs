using XView.Abstractions;

namespace XView.Core.Caching;

/// <summary>
/// 픽셀 항목의 부가 정보 — 원본 크기, 배율, 방향, 불투명 여부.
/// </summary>
internal readonly record struct PixelEntryInfo(
    PageDimensions SourceSize,
    ScaleFactor Scale,
    ImageOrientation Orientation,
    bool IsOpaque);
