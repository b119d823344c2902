namespace XView.App;

/// <summary>
/// 화면에 보이는 파일의 경로를 기억한다. 교체가 진행 중이거나 아직 자리 잡지 않은 알림으로는
/// 경로를 바꾸지 않는다.
/// </summary>
internal sealed class DisplayedFileTracker
{
    internal string? Path { get; private set; }

    /// <summary>
    /// 교체 중이거나 아직 자리 잡지 않은 알림은 버리고, 자리 잡은 알림에서만 경로를 정한다.
    /// 폴더 안 페이지 경로가 있으면 그것을, 없으면 책 경로를 쓴다.
    /// </summary>
    internal void Observe(string bookPath, string? folderPagePath, bool isSwapPending, bool isSettled)
    {
        // An unsettled notice or one arriving mid-swap could point at a page that is about to
        // change, so the old path is kept.
        if (isSwapPending || !isSettled)
        {
            return;
        }

        // A page inside a folder is preferred, so the path names the actual image file.
        Path = folderPagePath ?? bookPath;
    }

    internal void Clear() => Path = null;
}
