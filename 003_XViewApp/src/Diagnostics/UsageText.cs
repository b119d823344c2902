using System.Globalization;


namespace XView.App.Diagnostics;

/// <summary>Formats display-only percentage values as stable, left-aligned columns.</summary>
internal static class UsageText
{
	/// <summary>
	/// An em dash marks values that are unavailable.
	/// </summary>
	internal const string Unknown = "—";

	/// <summary>Formats a percentage with one decimal place, or <see cref="Unknown"/> when absent.</summary>
	internal static string Percent(double? percent)
	{
		if (percent is not double value || double.IsNaN(value))
			return Unknown;

		// The display clamps to 0–100 although the GPU counters may exceed 100; the current
		// culture picks the decimal separator.
		return string.Create(CultureInfo.CurrentCulture, $"{Math.Clamp(value, 0, 100):0.0}%");
	}
}
