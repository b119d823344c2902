using XView.Core.Caching;

namespace XView.Core.Pipeline;

/// <summary>
/// One unit of decode work: make sure page <see cref="Index"/> has a pixel entry at <see cref="Tier"/>.
///
/// Immutable, so a queued job can be filtered or reprioritised without a lock — the queue only ever swaps a whole
/// job.
/// </summary>
/// <param name="Index">The catalogue index of the page.</param>
/// <param name="Tier">The requested render target.</param>
/// <param name="Priority">Where the job sits in the dispatch order.</param>
/// <param name="Generation">The dispatcher generation the job was enqueued under.</param>
/// <param name="DeadlineTimestamp">
/// The requesting reader's deadline (<see cref="System.Diagnostics.Stopwatch"/> ticks).
/// </param>
/// <param name="MaxOutputBytes">Per-page decode output cap taken when the job was submitted; 0 = no cap.</param>
internal readonly record struct PageJob(
    int Index,
    ScaleTier Tier,
    RequestPriority Priority,
    long Generation,
    long DeadlineTimestamp,
    long MaxOutputBytes);
