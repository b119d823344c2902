using System.Diagnostics;

namespace XView.Abstractions;

/// <summary>구체적 전경의 크기, 형식, 배율 허용 범위와 바이트 상한이다.</summary>
[DebuggerDisplay("{ToString(),nq}")]
public readonly record struct DecodeRequest
{
    /// <summary>
    /// Only the width and height are required; the defaults are premultiplied BGRA, no upscaling,
    /// no byte cap and the first frame.
    /// </summary>
    public DecodeRequest(
        int TargetWidth,
        int TargetHeight,
        PixelFormat Format = PixelFormat.Bgra32Premul,
        bool AllowUpscale = false,
        long MaxOutputBytes = 0,
        int FrameIndex = 0)
    {
        // Nothing is validated here, so negative sizes, a negative byte cap or a frame index past
        // the frame count reach the decoder unchanged.
        this.TargetWidth = TargetWidth;
        this.TargetHeight = TargetHeight;
        this.Format = Format;
        this.AllowUpscale = AllowUpscale;
        this.MaxOutputBytes = MaxOutputBytes;
        this.FrameIndex = FrameIndex;
    }

    /// <summary>중앙 만들 너비다.</summary>
    public int TargetWidth { get; init; }

    /// <summary>중앙 만들 높이다.</summary>
    public int TargetHeight { get; init; }

    /// <summary>저장소 픽셀 형식이다.</summary>
    public PixelFormat Format { get; init; }

    /// <summary>사용자가 보이는 배율에서 확대를 명시적으로 허용한다.</summary>
    public bool AllowUpscale { get; init; }

    /// <summary>예산 안으로 줄일 수 없을 때 중단할 바이트 상한이다. 0은 지정하지 않음이다.</summary>
    public long MaxOutputBytes { get; init; }

    /// <summary>여러 프레임에서 선택할 전경 인덱스다.</summary>
    public int FrameIndex { get; init; }

    /// <summary>
    /// Order matches the constructor so positional deconstruction mirrors construction.
    /// </summary>
    public void Deconstruct(
        out int TargetWidth,
        out int TargetHeight,
        out PixelFormat Format,
        out bool AllowUpscale,
        out long MaxOutputBytes,
        out int FrameIndex)
    {
        TargetWidth = this.TargetWidth;
        TargetHeight = this.TargetHeight;
        Format = this.Format;
        AllowUpscale = this.AllowUpscale;
        MaxOutputBytes = this.MaxOutputBytes;
        FrameIndex = this.FrameIndex;
    }
}
