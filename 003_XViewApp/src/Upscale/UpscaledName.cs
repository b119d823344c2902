namespace XView.App.Upscale;

/// <summary>
/// 원본 옆에 놓을 결과 이름: <c>이름_upscaled.확장자</c>, 이미 있으면 <c>-2</c>, <c>-3</c> … 을 붙인다.
/// </summary>
internal static class UpscaledName
{
    private const string Suffix = "_upscaled";

    /// <summary>A null extension keeps the original's own.</summary>
    internal static string Choose(string originalPath, string? extension, Func<string, bool> exists)
    {
        ArgumentNullException.ThrowIfNull(exists);

        var directory = Path.GetDirectoryName(originalPath) ?? string.Empty;
        var stem = Path.GetFileNameWithoutExtension(originalPath) + Suffix;
        var ext = extension ?? Path.GetExtension(originalPath);
        var candidate = Path.Combine(directory, stem + ext);
        for (var number = 2; exists(candidate); number++)
        {
            candidate = Path.Combine(directory, $"{stem}-{number}{ext}");
        }

        return candidate;
    }
}
