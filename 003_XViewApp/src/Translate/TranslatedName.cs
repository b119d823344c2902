namespace XView.App.Translate;

/// <summary>
/// 원본 옆에 놓을 번역본 이름: <c>이름_translated.확장자</c>, 이미 있으면 <c>-2</c>, <c>-3</c> … 을 붙인다.
/// </summary>
internal static class TranslatedName
{
    private const string Suffix = "_translated";

    internal static string Choose(string originalPath, string extension, Func<string, bool> exists)
    {
        ArgumentNullException.ThrowIfNull(exists);

        var directory = Path.GetDirectoryName(originalPath) ?? string.Empty;
        var stem = Path.GetFileNameWithoutExtension(originalPath) + Suffix;
        var candidate = Path.Combine(directory, stem + extension);
        for (var number = 2; exists(candidate); number++)
        {
            candidate = Path.Combine(directory, $"{stem}-{number}{extension}");
        }

        return candidate;
    }
}
