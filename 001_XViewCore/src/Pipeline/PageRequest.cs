using XView.Core.Caching;

namespace XView.Core.Pipeline;

/// <summary>
///   A page a policy wants decoded, and how much it is prepared to spend on it.
/// </summary>
/// <remarks>
///   <see cref="MaxOutputBytes"/> carries the byte budget separately from the
///   page's tier, not merged into it.
/// </remarks>
internal readonly record struct PageRequest(
    int Index,
    RequestPriority Priority,
    ScaleTier Tier,
    long MaxOutputBytes);
