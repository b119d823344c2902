using XView.Core.Caching;

namespace XView.Core.Pipeline;

/// <summary>
/// The service's default bitmap budget policy.
/// </summary>
/// <remarks>
/// Invariant: the bitmap pool budget must be enough to hold worst case page at coarsest topmost tier
/// </remarks>
internal static class PixelBudget {
	/// <summary>
	/// Integer arithmetic from left to right: 100,000 × 1,470 × 1,000 / 10,000 gives 14,700,000
	/// bytes.
	/// </summary>
	internal const long AveragePageBytes = 100_000L * 1_470 * 1_000 / 10_000;
	/// <summary>
	/// 2L &lt;&lt; 30 is 2 GiB; the default and the maximum are the same value.
	/// </summary>
	internal const long DefaultBytes = 2L << 30;
	/// <summary>
	/// 384L &lt;&lt; 20 is 384 MiB.
	/// </summary>
	internal const long MinimumBytes = 384L << 20;
	internal const long MaximumBytes = 2L << 30;
	// one eighth of installed memory.
	internal const int InstalledMemoryDivisor = 8;
	// Upper bound of the speculative byte cap.
	internal const long SpeculativeUnitBytes = 16 << 20;
	// Decode working set runs beyond the bitmap, so the cache takes the portion remaining here.
	internal const int DecodeHeadroomDivisor = 8;
	// Tier factors are eighths, so scaling by the square of a tier divides by 64.
	private const long TierDenominatorSquared = 64L;

	/// <summary>
	/// The bitmap pool budget suited to installed memory, in bytes.
	/// </summary>
	internal static long Recommend(long installedBytes) {
		// A zero or negative memory figure falls back to the default; e.g. 16 GiB installed gives
		// 2 GiB, and 2 GiB installed clamps up to 384 MiB.
		return installedBytes <= 0 ? DefaultBytes : Math.Clamp(installedBytes / InstalledMemoryDivisor, MinimumBytes, MaximumBytes);
	}

	/// <summary>
	/// Sizing for the machine from GC described memory.
	/// </summary>
	/// <remarks>GC reports a figure inside a container and on most other hosts.</remarks>
	internal static long RecommendForMachine() {
		return Recommend(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes);
	}

	/// <summary>
	/// The encoded cache budget: the pool budget less the decode headroom.
	/// </summary>
	internal static long CacheBudgetFor(long poolBudgetBytes) {
		// Keeps seven eighths, e.g. 1 GiB gives 896 MiB; the result is at least 1 byte, and a
		// non-positive budget uses the default's seven eighths.
		return poolBudgetBytes <= 0 ? DefaultBytes - DefaultBytes / DecodeHeadroomDivisor : Math.Max(1, poolBudgetBytes - poolBudgetBytes / DecodeHeadroomDivisor);
	}

	/// <summary>
	/// The speculative byte cap for a budget: one speculative unit, clamped down with the budget.
	/// </summary>
	internal static long SpeculativeUnitFor(long pixelBudgetBytes) {
		// One eighth of the budget, never below 1 MiB, so 2 GiB still caps at 16 MiB and 64 MiB
		// gives 8 MiB.
		var proportional = Math.Max(1L << 20, pixelBudgetBytes / InstalledMemoryDivisor);
		return Math.Min(SpeculativeUnitBytes, proportional);
	}

	/// <summary>
	/// Estimates a page's decoded bytes at a tier from its estimate at full resolution.
	/// </summary>
	internal static long BytesAtTier(long fullPageBytes, ScaleTier tier) {
		var factor = (long)tier;
		// Bytes scale with the square of the tier over 64, e.g. a factor of 4 gives 16/64, a
		// quarter of the full-page bytes.
		return fullPageBytes * factor * factor / TierDenominatorSquared;
	}

	/// <summary>
	/// The number of whole pages that fit in a budget.
	/// </summary>
	internal static int PagesFor(long budgetBytes, long pageBytes) {
		// A non-positive size or budget gives zero pages, and the count is capped at int.MaxValue.
		return pageBytes <= 0 || budgetBytes <= 0 ? 0 : (int)Math.Min(int.MaxValue, budgetBytes / pageBytes);
	}

	/// <summary>
	/// The finest tier at or coarser than the one requested whose decode fits a byte cap, the coarsest tier if none does.
	/// </summary>
	/// <remarks>
	/// Because memory usage at a tier grows as the square, coarsening an anticipation preserves the
	/// target while dividing its cost.
	/// </remarks>
	internal static ScaleTier TierWithinCap(ScaleTier tier, long fullPageBytes, long capBytes) {
		// Without a usable cap or estimate the requested tier is returned unchanged.
		if (capBytes <= 0 || fullPageBytes <= 0) return tier;
		var selected = tier;
		// Stops at Eighth, so the result can still exceed the cap when even the coarsest tier does
		// not fit.
		while (selected > ScaleTier.Eighth && BytesAtTier(fullPageBytes, selected) > capBytes)
			selected = TierLadder.Coarser(selected);
		return selected;
	}
}
