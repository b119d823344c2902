using XView.Abstractions;

namespace XView.Core.Pipeline;

/// <summary>
/// Decides what the pipeline decodes next.
/// </summary>
/// <remarks>
/// <para>
/// A pure function of the window, the stats and the memory in hand, so the schedule is tested
/// without a pipeline, a file, or a decoder. Everything the pipeline does about scheduling is
/// this method's return and nothing more: priorities, stop rules and eviction protection are all
/// decided here, and the pipeline only acts on them.
/// </para>
/// <para>
/// <b>Order is urgency.</b> The returned requests are in the order they should be decoded, and
/// the pipeline holds that order — it does not re-prioritise by semaphore luck. That is the whole
/// point of making the schedule one number space: a request scanned later cannot have slipped
/// ahead of a nearer one because its decode started first.
/// </para>
/// <para>
/// <b>Stops at what is already settled.</b> A page with a settled decode at a sufficient level is
/// not requested at all. The window already says which pages those are; using that is what keeps
/// the queue bounded instead of reading ahead forever.
/// </para>
/// </remarks>
internal interface IPrefetchPolicy
{
    /// <summary>
    /// Writes the planned requests into <paramref name="destination"/>, in urgency order, and
    /// returns how many were written.
    /// </summary>
    /// <remarks>
    /// <paramref name="destination"/> must hold at least
    /// <c>WindowBudget.PolicyCapacity(in window)</c>: the budget sizes both the planning pass and
    /// the read-ahead window the pipeline installs, so a buffer of that size is always enough.
    /// </remarks>
    int Plan(in PageWindow window, in PipelineStats stats, in PlanContext context, Span<PageRequest> destination);
}
