using System.Diagnostics;

namespace XView.Abstractions;

/// <summary>파일 파싱 없이 효율과 안전을 검증하는 재생 전 조각 모형이다.</summary>
[DebuggerDisplay("{ToString(),nq}")]
public readonly record struct DecodePlan
{
    /// <summary>
    /// Fields are stored unchecked; a zero FrameCount or an empty size passes through as given.
    /// </summary>
    public DecodePlan(
        PageDimensions SourceSize,
        PageDimensions OutputSize,
        ScaleFactor Scale,
        bool IsOpaque,
        ImageOrientation Orientation,
        DecodeCancellation Cancellation,
        int FrameCount)
    {
        // DisplaySize swaps width and height for every orientation from Transpose upward, so a 300
        // by 200 output shows as 200 by 300 there; reordering ImageOrientation values would change
        // which ones swap.
        this.SourceSize = SourceSize;
        this.OutputSize = OutputSize;
        this.Scale = Scale;
        this.IsOpaque = IsOpaque;
        this.Orientation = Orientation;
        this.Cancellation = Cancellation;
        // EstimatedByteLength is taken from OutputSize, not from DisplaySize or SourceSize, so it
        // counts the stored output only.
        this.FrameCount = FrameCount;
    }

    /// <summary>원본 저장소 픽셀 크기다.</summary>
    public PageDimensions SourceSize { get; init; }

    /// <summary>축소 및 방향 해석 뒤 저장소 픽셀 배치 크기다.</summary>
    public PageDimensions OutputSize { get; init; }

    /// <summary>원본에서 출력으로 줄이는 배율이다.</summary>
    public ScaleFactor Scale { get; init; }

    /// <summary>알파 경계로 흰색 중복 합성 여부다.</summary>
    public bool IsOpaque { get; init; }

    /// <summary>해석 뒤 사용자가 바라보는 전경의 방향이다.</summary>
    public ImageOrientation Orientation { get; init; }

    /// <summary>해당 전경에서 효율로 보장하는 토큰 상한이다.</summary>
    public DecodeCancellation Cancellation { get; init; }

    /// <summary>첫 장면을 포함한 프레임 수다. 정지 그림은 1이다.</summary>
    public int FrameCount { get; init; }

    /// <summary>상 좌 우 하 전경에서 실제 사용자 기준 크기다.</summary>
    public PageDimensions DisplaySize => Orientation >= ImageOrientation.Transpose
        ? new PageDimensions(OutputSize.Height, OutputSize.Width)
        : OutputSize;

    /// <summary>저장소에 보관되는 출력의 바이트 합계다.</summary>
    public long EstimatedByteLength => OutputSize.ByteLength;

    /// <summary>
    /// Order matches the constructor, so positional deconstruction lines up with construction.
    /// </summary>
    public void Deconstruct(
        out PageDimensions SourceSize,
        out PageDimensions OutputSize,
        out ScaleFactor Scale,
        out bool IsOpaque,
        out ImageOrientation Orientation,
        out DecodeCancellation Cancellation,
        out int FrameCount)
    {
        SourceSize = this.SourceSize;
        OutputSize = this.OutputSize;
        Scale = this.Scale;
        IsOpaque = this.IsOpaque;
        Orientation = this.Orientation;
        Cancellation = this.Cancellation;
        FrameCount = this.FrameCount;
    }
}
