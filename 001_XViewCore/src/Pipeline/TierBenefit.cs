using XView.Abstractions;

namespace XView.Core.Pipeline;

/// <summary>
/// 저배율 티어가 작업을 <b>덜어내는가</b> — 덜어내지 못하는 형식에 저배율을 만들면
/// 저장소 바이트만 쓴다.
/// </summary>
internal static class TierBenefit
{
    /// <summary>한 페이지의 덜어냄 여부 — JPEG일 때만 <c>true</c>다.</summary>
    internal static bool SavesWork(ImageFormatHint hint) => hint == ImageFormatHint.Jpeg;

    /// <summary>
    /// 이 묶음이 저배율로 실제 덜어내는가 — JPEG가 과반일 때 <c>true</c>.
    /// <c>jpeg * 2 &gt; Count</c>는 반올림 없는 과반의 정수 검사다.
    /// </summary>
    internal static bool SavesWork(IReadOnlyList<PageEntry> pages)
    {
        ArgumentNullException.ThrowIfNull(pages);
        var jpeg = 0;
        for (var i = 0; i < pages.Count; i++)
        {
            if (SavesWork(pages[i].FormatHint))
                jpeg++;
        }

        // Integer majority: with 5 pages, 3 JPEGs give 6 > 5, but with 4 pages, 2 give 4 > 4,
        // which is false, so a tie does not count.
        return jpeg * 2 > pages.Count;
    }
}
