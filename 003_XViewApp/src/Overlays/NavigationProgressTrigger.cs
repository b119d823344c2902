using XView.App.Controls;

namespace XView.App.Overlays;

/// <summary>
/// 전환 종료로 정착한 상태를 다음 페이지 이동과 분리해 진행 막대 수명을 판정한다.
/// </summary>
internal static class NavigationProgressTrigger
{
    /// <summary>
    ///  <paramref name="settled"/>를 <paramref name="current"/>에 비교해 진입 여부 판정후 내부 상태를 갱신한다.
    /// </summary>
    internal static bool Observe(ref ViewerStatus settled, in ViewerStatus current)
    {
        // Counts as entered only once the viewer is idle with pages on both sides and either the
        // archive name or the page differs from the last settled state.
        bool entered = !current.IsBusy
            && settled.PageCount > 0 && current.PageCount > 0
            && (!string.Equals(settled.ArchiveName, current.ArchiveName, StringComparison.Ordinal)
                || settled.CurrentPage != current.CurrentPage);
        // Busy frames never overwrite the settled state, so a change is judged against the last
        // idle state.
        if (!current.IsBusy) settled = current;
        return entered;
    }
}
