namespace XView.App.Update;

/// <summary>
/// CHANGELOG.md 한 판의 묶음.
/// </summary>
internal sealed record ChangeLogEntry(string Version, IReadOnlyList<string> Items);

/// <summary>
/// CHANGELOG.md 의 글을 한 판씩으로 가릅니다. 판마다 "## 1.0.71 (2026-07-14)",
/// 그 아래에 "- "로 시작하는 항목.
///
/// 그 밖의 글은 버립니다. 제목("# 변경 로그")·설명 줄·다른 아래 제목을 바꿔도
/// 앱이 멈추지 않도록, 모양이 다른 줄은 조용히 건너뜁니다.
/// </summary>
internal static class ChangeLog
{
	private const string VersionMarker = "## ";
	private const string ItemMarker = "- ";

	/// <param name="text">CHANGELOG.md 의 글. null·빈 글이면 빈 목록.</param>
	internal static IReadOnlyList<ChangeLogEntry> Parse(string? text)
	{
		if (string.IsNullOrWhiteSpace(text))
			return [];
		var entries = new List<ChangeLogEntry>();
		List<string>? collected = null;
		string? version = null;
		foreach (var raw in text.Split('\n'))
		{
			var line = raw.Trim();
			// A "## " line closes the previous version and opens a new one; items before the first
			// heading are dropped because collected is still null.
			if (line.StartsWith(VersionMarker, StringComparison.Ordinal))
			{
				Close(entries, version, collected);
				// The whole rest of the heading, including a date such as "1.0.71 (2026-07-14)",
				// becomes the version text.
				version = line[VersionMarker.Length..].Trim();
				collected = [];
				continue;
			}
			if (collected is null || !line.StartsWith(ItemMarker, StringComparison.Ordinal))
				continue;
			var item = line[ItemMarker.Length..].Trim();
			if (item.Length > 0)
				collected.Add(item);
		}
		Close(entries, version, collected);
		return entries;
	}

	private static void Close(
		List<ChangeLogEntry> entries, string? version, List<string>? items)
	{
		// A heading with nothing after it is dropped, but a version with no items is kept with an
		// empty list.
		if (version is null || version.Length == 0 || items is null)
			return;
		entries.Add(new ChangeLogEntry(version, items));
	}
}
