namespace XView.App.Upscale;

/// <summary>
/// 결과를 어디에 어떻게 적용할지: 책 안의 한 쪽, 책 전체, 낱장 그림, 또는 거절.
/// </summary>
internal sealed record UpscaleApplyDecision(UpscaleApplyRoute Route, string RefusalReason)
{
    internal static UpscaleApplyDecision Decide(string originalPath, string? archiveEntryName, string resultPath)
    {
        // An entry name means one page inside a book; only ZIP entries can be swapped in place.
        if (!string.IsNullOrEmpty(archiveEntryName))
        {
            return UpscaleArchivePlacement.IsZip(originalPath)
                ? new UpscaleApplyDecision(UpscaleApplyRoute.ArchiveEntry, string.Empty)
                : new UpscaleApplyDecision(UpscaleApplyRoute.Refused, "ZIP·CBZ 가 아닌 책 안의 한 쪽은 제자리에서 바꿀 수 없습니다.");
        }

        if (UpscaleArchivePlacement.IsArchive(originalPath))
        {
            return string.Equals(Path.GetExtension(resultPath), ".zip", StringComparison.OrdinalIgnoreCase)
                ? new UpscaleApplyDecision(UpscaleApplyRoute.WholeBook, string.Empty)
                : new UpscaleApplyDecision(UpscaleApplyRoute.Refused, "책 전체 결과가 ZIP 이 아니어서 책으로 놓을 수 없습니다.");
        }

        return new UpscaleApplyDecision(UpscaleApplyRoute.LooseFile, string.Empty);
    }
}
