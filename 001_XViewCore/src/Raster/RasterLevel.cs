using XView.Abstractions;

namespace XView.Core.Raster;

/// 레벨 하나 — 크기, 표본 간격, 출처, 소스 자리, 블록 격자를 담는다.
public readonly record struct RasterLevel(
    int Index,
    PageDimensions Size,
    int SampleStep,
    RasterLevelOrigin Origin,
    int SourceIndex,
    RasterBlockGrid Blocks)
{
    /// 이 레벨이 버퍼 하나에 담길 수 있는지 — 호출자가 판단할 수 있도록
    /// 숫자만 드러낸다. 거부하지 않는다.
    public long ByteLength => Size.ByteLength;
    /// <summary>
    /// Reports only; a level larger than int.MaxValue bytes is still kept, and the caller decides.
    /// </summary>
    public bool FitsInOneBuffer => ByteLength <= int.MaxValue;

    public override string ToString() =>
        $"#{Index} {Size} {Origin} /{SampleStep}";
}
