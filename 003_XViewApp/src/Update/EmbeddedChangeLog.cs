namespace XView.App.Update;

/// <summary>
/// 어셈블리에 임베드 리소스로 들어온 변경점 글 — 지금 도는 판의 CHANGELOG.md.
/// </summary>
internal static class EmbeddedChangeLog
{
	internal const string ResourceName = "XView.App.CHANGELOG.md";

	/// <summary>
	/// Read and parsed once, when the type is first used; a later change to the resource is not
	/// seen.
	/// </summary>
	private static readonly IReadOnlyList<ChangeLogEntry> Loaded =
		ChangeLog.Parse(ReadText());

	/// <summary>임베드된 글을 구문 분석한 변경점. 없으면 빈 목록.</summary>
	internal static IReadOnlyList<ChangeLogEntry> Entries => Loaded;

	/// <summary>임베드된 글 원문. 임베드 리소스가 없으면 null.</summary>
	internal static string? ReadText()
	{
		// The name must match the project's default namespace plus the file name, or the changelog
		// reads as empty.
		using var stream = typeof(EmbeddedChangeLog).Assembly
			.GetManifestResourceStream(ResourceName);
		if (stream is null)
			return null;
		using var reader = new StreamReader(stream);
		return reader.ReadToEnd();
	}

	/// <summary>이 어셈블리에 임베드된 모든 리소스 이름 — 진단용입니다.</summary>
	internal static IReadOnlyList<string> ResourceNames()
	{
		return typeof(EmbeddedChangeLog).Assembly.GetManifestResourceNames();
	}
}
