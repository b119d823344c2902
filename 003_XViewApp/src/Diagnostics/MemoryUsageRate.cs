namespace XView.App.Diagnostics;

/// <summary>Calculates display-only memory occupancy percentages from two sampled values.</summary>
internal static class MemoryUsageRate
{
	/// <summary>
	/// Only a display ceiling; samples are clamped to 0–100.
	/// </summary>
	internal const double Maximum = 100;

	/// <summary>
	/// Calculates occupancy when the sampled total and used values are usable; otherwise unknown.</summary>
	internal static double? Percent(long usedBytes, long totalBytes)
	{
		// Example: 2 GiB used of 8 GiB gives 25; a total of zero or less has no meaning, so the
		// result is unknown.
		if (totalBytes <= 0 || usedBytes < 0)
			return null;

		return Math.Clamp(usedBytes / (double)totalBytes * Maximum, 0, Maximum);
	}

	/// <summary>Samples the machine's total available memory for legacy machine occupancy.</summary>
	internal static long MachineBytes() => GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;

	/// <summary>Calculates machine occupancy from a sampled machine-used value and sampled total.</summary>
	internal static double? MachinePercent(long usedBytes) => Percent(usedBytes, MachineBytes());
}
