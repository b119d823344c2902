using XView.Abstractions;

namespace XView.Core.Caching;

/// <summary>화소 캐시의 키. 페이지·배율 단계·화소 형식으로 한 항목을 식별한다.</summary>
internal readonly record struct PixelKey(PageRef Page, ScaleTier Tier, PixelFormat Format)
{
    /// <summary>같은 대상의 다른 배율 단계 키를 만든다.</summary>
    internal PixelKey WithTier(ScaleTier tier) => new(Page, tier, Format);
}
