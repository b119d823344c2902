using XView.Abstractions;
using XView.Core.Caching;

namespace XView.Core.Pipeline;

/// <summary>
/// 표시 단계와 원천 해상도의 비율 사다리 — 모든 배율은 <see cref="Denominator"/> 분모로 정수 산술한다.
/// 단계의 값은 분자이며 Eighth·Quarter·Half·Full 네 가지만 유효하다(<see cref="IsValid"/>).
/// </summary>
internal static class TierLadder
{
    /// <summary>모든 배율의 분모.</summary>
    internal const int Denominator = 8;

    /// <summary>원천 크기에 티어 비율을 곱한 단계의 산출물 크기(올림, 최소 1).</summary>
    internal static PageDimensions SizeFor(in PageDimensions source, ScaleTier tier)
    {
        var numerator = (ulong)tier;
        // Ceiling division: width 1000 at Eighth (numerator 1) gives (1000 + 7) / 8 = 125, and
        // width 1001 gives 126.
        long w = ((long)source.Width * (long)numerator + Denominator - 1) / Denominator;
        long h = ((long)source.Height * (long)numerator + Denominator - 1) / Denominator;
        return new((int)Math.Max(1, w), (int)Math.Max(1, h));
    }

    /// <summary>
    /// 목표 크기를 놓치지 않는 가장 거친 단계 — 단계의 산출물이 목표 이상인가로 고른다.
    /// 어떤 단계도 목표에 닿지 못하거나 입력이 유효하지 않으면 Full을 돌려준다.
    /// </summary>
    internal static ScaleTier Snap(in PageDimensions source, int desiredWidth, int desiredHeight)
    {
        if (desiredWidth <= 0 || desiredHeight <= 0 || !source.IsValid)
            return ScaleTier.Full;

        // Walks from coarsest to finest, so the first tier that covers both dimensions is the
        // cheapest one that is large enough.
        for (var tier = ScaleTier.Eighth; tier != ScaleTier.Full; tier = Finer(tier))
        {
            var size = SizeFor(source, tier);
            if (size.Width >= desiredWidth && size.Height >= desiredHeight)
                return tier;
        }

        return ScaleTier.Full;
    }

    /// <summary>한 단계 더 고운 단계 — Full 이상에서는 Full.</summary>
    internal static ScaleTier Finer(ScaleTier tier) =>
        (byte)tier < Denominator ? (ScaleTier)(byte)((byte)tier << 1) : ScaleTier.Full;

    /// <summary>
    /// 한 단계 더 거친 단계 — Eighth가 사다리의 바닥이다.
    /// </summary>
    internal static ScaleTier Coarser(ScaleTier tier) =>
        (byte)tier > 1 ? (ScaleTier)(byte)((byte)tier >> 1) : ScaleTier.Eighth;

    /// <summary>여러 단계 아래의 단계 — Eighth가 바닥이므로 그 아래로 내려가지 않는다.</summary>
    internal static ScaleTier CoarserBy(ScaleTier tier, int steps)
    {
        var cur = tier;
        for (var i = 0; i < steps; i++)
            cur = Coarser(cur);

        return cur;
    }

    /// <summary>
    /// 단계를 원천 대비 배율로 — Full은 <see cref="ScaleFactor.One"/>, 나머지는 분자/<see cref="Denominator"/>.
    /// </summary>
    internal static ScaleFactor ScaleOf(ScaleTier tier) =>
        tier is not ScaleTier.Full ? new((int)tier, Denominator) : ScaleFactor.One;

    /// <summary>유효한 단계인가 — Eighth/Quarter/Half/Full 네 값만 참이다.</summary>
    internal static bool IsValid(ScaleTier tier) =>
        tier is ScaleTier.Eighth or ScaleTier.Quarter or ScaleTier.Half or ScaleTier.Full;
}
