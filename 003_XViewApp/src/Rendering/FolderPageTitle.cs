namespace XView.App.Rendering;

/// <summary>폴더를 연 책이면 창 제목을 보이는 쪽의 파일 이름으로 바꾼다.</summary>
internal static class FolderPageTitle
{
    /// <summary>폴더를 연 책이 아니거나 쪽 경로가 없으면 상태를 그대로 돌려준다.</summary>
    internal static FrameStatus Apply(in FrameStatus status, string folderBookTitle, string pagePath)
    {
        if (string.IsNullOrEmpty(folderBookTitle)
            || string.IsNullOrEmpty(pagePath)
            || !string.Equals(status.Title, folderBookTitle, StringComparison.Ordinal))
        {
            return status;
        }
        // A path ending in a separator yields an empty name and the status is kept.
        string pageName = Path.GetFileName(pagePath);
        if (!string.IsNullOrEmpty(pageName) && status with { Title = pageName } is { } named)
            return named;
        return status;
    }
}
