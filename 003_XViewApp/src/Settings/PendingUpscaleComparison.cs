namespace XView.App.Settings;

/// <summary>
/// 아직 고르지 않은 AI 업스케일 비교. 앱을 닫았다 열어도 결과 선택을 이어 갈 수 있도록 남긴다.
/// </summary>
public sealed record PendingUpscaleComparison
{
    public string OriginalPath { get; set; } = string.Empty;

    public IReadOnlyList<PendingUpscaleResult> Results { get; set; } = [];

    public bool CanReplaceOriginal { get; set; }

    public int OriginalPageIndex { get; set; }

    public int SelectedResultIndex { get; set; }

    /// <summary>The page's entry inside an archive; empty for a plain image file.</summary>
    public string ArchiveEntryName { get; set; } = string.Empty;
}
