namespace XView.Core.Pipeline;

/// <summary>캐시의 현재 부하.</summary>
/// <param name="BytesUsed">캐시가 지금 쓰는 바이트.</param>
/// <param name="BytesBudget">캐시가 유지하도록 정해진 예산 바이트.</param>
/// <param name="HitRate">캐시 적중률.</param>
internal readonly record struct CacheLoad(long BytesUsed, long BytesBudget, double HitRate)
{
    /// <summary>사용량/예산. 예산이 0 이면 0.</summary>
    internal double Pressure => BytesBudget > 0 ? (double)BytesUsed / BytesBudget : 0;

    /// <summary>예산에서 남은 바이트 — 음수가 되지 않는다.</summary>
    internal long FreeBytes => Math.Max(0, BytesBudget - BytesUsed);
}
