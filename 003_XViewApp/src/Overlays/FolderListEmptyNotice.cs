using System.Globalization;

namespace XView.App.Overlays;

/// <summary>
/// The folder list's empty-state notice.
/// Pure string composition over the caller's already-counted facts: the folder total,
/// the filter, and how many of that folder's files the extension allow-list hides.
/// </summary>
internal static class FolderListEmptyNotice
{
    internal static string Compose(string filterExpression, int totalCount, int omittedCount = 0)
    {
        // A null or whitespace-only filter counts as no filter.
        string filter  = filterExpression?.Trim() ?? string.Empty;
        string total   = totalCount.ToString(CultureInfo.InvariantCulture);
        // The filter takes precedence: whenever one is set, the notice names it, whatever the
        // omitted count.
        if (filter.Length > 0)
        {
            return $"필터 '{filter}' 에 맞는 파일이 없습니다. 폴더에는 {total}개가 있습니다. 위 칸을 고치거나 비우세요.";
        }
        // Only when nothing at all is listed does the type allow-list explain the emptiness;
        // otherwise files were removed by hand.
        if (totalCount == 0 && omittedCount > 0)
        {
            string held = omittedCount.ToString(CultureInfo.InvariantCulture);
            return $"폴더의 {held}개는 목록에 담지 않기로 한 파일 종류입니다. " +
                   "설정 › 보기 › '자동 파일 목록에 담을 파일 종류' 에서 켜세요.";
        }
        return $"폴더의 {total}개가 모두 목록에서 빠져 있습니다. " +
               "오른쪽 단추 메뉴에서 '뺀 파일 모두 다시 보기' 를 고르세요.";
    }
}
