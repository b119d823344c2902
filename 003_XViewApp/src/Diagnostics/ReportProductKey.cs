using System.Reflection;


namespace XView.App.Diagnostics;

/// <summary>
/// Supplies the shared report product half of the versioned two-part Web API key.
/// </summary>
internal static class ReportProductKey
{
	private const string EnvironmentName = "ZALNOREL_REPORT_PRODUCT_KEY";
	private const string MetadataName = "ZalnoRelReportProductKey";

	/// <summary>
	/// Resolves the explicit environment value first, then the signed release metadata, for this product build.
	/// </summary>
	internal static string? Resolve()
	{
		// The environment variable overrides the assembly metadata, so a value can be supplied
		// without a rebuild.
		string? environment = Environment.GetEnvironmentVariable(EnvironmentName);

		if (!string.IsNullOrWhiteSpace(environment))
			return environment.Trim();

		// The first metadata entry with this exact key and a non-blank value wins.
		foreach (AssemblyMetadataAttribute attribute in typeof(ReportProductKey).Assembly
			.GetCustomAttributes<AssemblyMetadataAttribute>())
		{
			if (string.Equals(attribute.Key, MetadataName, StringComparison.Ordinal)
				&& !string.IsNullOrWhiteSpace(attribute.Value))
			{
				return attribute.Value.Trim();
			}
		}

		// Null means no key is configured; callers must handle that case.
		return null;
	}
}
