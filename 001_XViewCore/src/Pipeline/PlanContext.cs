using XView.Core.Caching;

namespace XView.Core.Pipeline;

/// <summary>
/// The inputs the planner reads for one pass over the pages.
/// </summary>
internal readonly record struct PlanContext(
	int PageCount,
	int PagesReady,
	ScaleTier RequestedTier,
	long SpeculativeByteCap,
	long FullPageByteEstimate,
	int DecodeAheadForward,
	int DecodeAheadBackward,
	bool SpeculationAllowed,
	bool CoarserTierSavesWork);
