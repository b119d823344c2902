namespace XView.Core.Pipeline;

/// <summary>
/// 단계의 측정 비용(밀리초) — 평균과 95퍼센타일.
/// </summary>
internal readonly record struct StageCost(double MeanMs, double P95Ms)
{
    internal static StageCost Unknown => default;

    /// <summary>
    /// A zero mean, as in Unknown, counts as no samples.
    /// </summary>
    internal bool HasSamples => MeanMs > 0;
}
