namespace XView.App.Diagnostics;

/// <summary>Maps a 0–100 percentage onto a bar's physical track using proportional geometry.</summary>
internal static class UsageBarLength
{
	internal const double MinimumVisible = 1;

	/// <summary>Returns the visible length, at least the minimum for a positive percentage and at most the track.</summary>
	internal static double Of(double? percent, double trackLength)
	{
		// Null, NaN and unusable track lengths draw nothing; positive infinity is clamped to a
		// full bar.
		if (percent is not double value || double.IsNaN(value) || trackLength <= 0 || !double.IsFinite(trackLength))
			return 0;

		if (value <= 0)
			return 0;

		// The 1-unit minimum keeps tiny loads visible. Example: 0.2% of a 100-unit track gives
		// 0.2, which is raised to 1; the result never exceeds the track.
		return Math.Clamp(
			Math.Max(Math.Clamp(value, 0, 100) / 100 * trackLength, MinimumVisible),
			0,
			trackLength);
	}
}
