using System.Diagnostics;

namespace XView.Abstractions;

/// <summary>모형으로 확정할 수 있는 해독 성질이며 파일을 열지 않는다.</summary>
[DebuggerDisplay("{ToString(),nq}")]
public readonly record struct DecoderCapabilities
{
    /// <summary>
    /// Describes what a decoder can do before any file is read; all values are stored unchecked.
    /// </summary>
    public DecoderCapabilities(
        ScaleSupport Scaling,
        bool SupportsAnimation,
        DecodeCancellation BestCaseCancellation,
        bool AppliesOrientation)
    {
        this.Scaling = Scaling;
        this.SupportsAnimation = SupportsAnimation;
        this.BestCaseCancellation = BestCaseCancellation;
        this.AppliesOrientation = AppliesOrientation;
    }

    /// <summary>적용할 축소 형태다.</summary>
    public ScaleSupport Scaling { get; init; }

    /// <summary>여러 장면이 들어 있는지에 대한 기능이다.</summary>
    public bool SupportsAnimation { get; init; }

    /// <summary>형태가 허용하는 가장 좋은 경우의 토큰 상한이다.</summary>
    public DecodeCancellation BestCaseCancellation { get; init; }

    /// <summary>파일의 방향 값을 해독 한 단계에서 적용할 수 있는지다.</summary>
    public bool AppliesOrientation { get; init; }

    /// <summary>
    /// Order matches the constructor for positional deconstruction.
    /// </summary>
    public void Deconstruct(
        out ScaleSupport Scaling,
        out bool SupportsAnimation,
        out DecodeCancellation BestCaseCancellation,
        out bool AppliesOrientation)
    {
        Scaling = this.Scaling;
        SupportsAnimation = this.SupportsAnimation;
        BestCaseCancellation = this.BestCaseCancellation;
        AppliesOrientation = this.AppliesOrientation;
    }
}
