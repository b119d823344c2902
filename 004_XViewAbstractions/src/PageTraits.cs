namespace XView.Abstractions;

/// <summary>페이지의 시각적 성격이다. 렌더러는 이 값으로 레이아웃을 고른다.</summary>
[Flags]
public enum PageTraits
{
    None = 0,
    DoubleSpread = 1 << 0,   // 펼침면
    Cover = 1 << 1,           // 표지
    WebtoonStrip = 1 << 2,    // 세로로 긴 스트립
    /// <summary>
    /// Set as a flag so the layout can still reserve space for a page that failed.
    /// </summary>
    DecodeFailed = 1 << 3,    // 디코드 실패
    NeedsTiling = 1 << 4,     // 텍스처 한 장에 담기지 않아 타일로 그린다
    RequiresSoloDisplay = 1 << 5 // 펼침면에서 짝을 짓지 않는다
}
