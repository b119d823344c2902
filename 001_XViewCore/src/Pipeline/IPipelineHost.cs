using XView.Abstractions;

namespace XView.Core.Pipeline;

/// <summary>
/// What the pipeline asks of its owner: the plan input, the page bytes, and the decode.
/// </summary>
internal interface IPipelineHost
{
    /// <summary>
    /// Returning false means there is nothing to plan this round.
    /// </summary>
    bool TryTakePlanInput(out PageWindow window, out PipelineStats stats, out PlanContext context);

    void OnJobQueued(in PageJob job);

    bool TryBeginJob(in PageJob job);

    ValueTask<PageData> ReadPageAsync(int index, CancellationToken ct);

    /// <summary>
    /// The host takes ownership of the page data here and must release it.
    /// </summary>
    void DecodePage(in PageJob job, PageData ownedData);

    /// <summary>
    /// Called in place of DecodePage when reading the page failed.
    /// </summary>
    void OnJobFailed(in PageJob job, SourceError error);

    void OnJobFinished(in PageJob job);

    ValueTask ScanHeaderAsync(int index, CancellationToken ct);
}
