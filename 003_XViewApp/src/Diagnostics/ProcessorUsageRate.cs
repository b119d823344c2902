namespace XView.App.Diagnostics;

/// <summary>Calculates XView's display-only share of the machine's current CPU time.</summary>
internal static class ProcessorUsageRate
{
	internal const double Maximum = 100;

	/// <summary>
	/// Calculates the percentage occupied by the supplied processor-time delta over its elapsed wall-time span.</summary>
	internal static double Percent(TimeSpan processorTimeDelta, TimeSpan elapsed, int processorCount)
	{
		// A missing or negative delta, or a zero span, gives 0 rather than dividing by zero.
		if (elapsed.Ticks <= 0 || processorCount <= 0 || processorTimeDelta.Ticks <= 0)
			return 0;

		// Normalised over all cores. Example: 2 s of CPU in 1 s on 8 cores gives 2 / 8 = 25%.
		return Math.Clamp(
			processorTimeDelta.Ticks / ((double)elapsed.Ticks * processorCount) * Maximum,
			0,
			Maximum);
	}
}
