using System.Diagnostics;

namespace XView.Abstractions;

/// <summary>토큰 소비 뒤 애매함이 줄어든 전경의 보수적 모형이다.</summary>
[DebuggerDisplay("{ToString(),nq}")]
public readonly record struct DecodePreview
{
    /// <summary>
    /// Both counts are stored unchecked; nothing enforces Step at or below TotalSteps, or a nonzero
    /// total.
    /// </summary>
    public DecodePreview(int Step, int TotalSteps)
    {
        this.Step = Step;
        this.TotalSteps = TotalSteps;
    }

    /// <summary>성분의 추가 토큰 효험이 더해진 길이다.</summary>
    public int Step { get; init; }

    /// <summary>성분의 허용 토큰 합계다.</summary>
    public int TotalSteps { get; init; }

    public void Deconstruct(out int Step, out int TotalSteps)
    {
        Step = this.Step;
        TotalSteps = this.TotalSteps;
    }
}
