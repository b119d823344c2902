/*
 * Routes a finished upscale to one of four replacement steps, chosen by the route
 * UpscaleApplyDecision.Decide returns, and passes back that step's UpscaleReplacementResult.
 */
namespace XView.App.Upscale;


/// <summary>
/// Dispatches a finished upscale to the matching replacement, as decided per source by
/// <see cref="UpscaleApplyDecision"/>.
/// </summary>
internal static class UpscaleResultApplier
{
    internal static UpscaleReplacementResult Apply(string originalPath, string? archiveEntryName, string resultPath)
    {
        UpscaleApplyDecision decision = UpscaleApplyDecision.Decide(originalPath, archiveEntryName, resultPath);
        // A refused decision becomes an EntryUnknown result whose detail is the decision's reason,
        // without calling any replacement. Any route value not listed here throws
        // UnreachableException instead of falling through silently.
        return decision.Route switch
        {
            UpscaleApplyRoute.Refused =>
                new UpscaleReplacementResult(UpscaleReplacementError.EntryUnknown, null, decision.RefusalReason),
            UpscaleApplyRoute.ArchiveEntry =>
                ZipEntryReplacement.Apply(originalPath, archiveEntryName!, resultPath),
            UpscaleApplyRoute.WholeBook =>
                UpscaleArchivePlacement.Place(originalPath, resultPath),
            UpscaleApplyRoute.LooseFile =>
                UpscaleReplacement.Apply(originalPath, resultPath),
            _ => throw new System.Diagnostics.UnreachableException($"처리하지 않은 적용 방법: {decision.Route}"),
        };
    }
}
