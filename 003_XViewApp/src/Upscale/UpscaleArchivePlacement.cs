namespace XView.App.Upscale;

/// <summary>
/// 책 전체 업스케일 결과(zip)를 원본 책 옆에 새 이름으로 놓는다. 원본은 건드리지 않는다.
/// </summary>
internal static class UpscaleArchivePlacement
{
    internal static bool IsArchive(string? path) => IsZip(path) || IsRar(path);

    internal static bool IsZip(string? path) => HasExtension(path, ".zip", ".cbz");

    internal static bool IsRar(string? path) => HasExtension(path, ".rar", ".cbr");

    /// <summary>
    /// ZIP and CBZ keep their extension; a RAR book comes back as a zip, so it is named ".cbz"
    /// to stay readable as a book.
    /// </summary>
    internal static UpscaleReplacementResult Place(string originalPath, string resultZip) =>
        UpscaleReplacement.Apply(originalPath, resultZip, IsZip(originalPath) ? Path.GetExtension(originalPath) : ".cbz");

    private static bool HasExtension(string? path, string first, string second)
    {
        var extension = Path.GetExtension(path);
        return string.Equals(extension, first, StringComparison.OrdinalIgnoreCase)
            || string.Equals(extension, second, StringComparison.OrdinalIgnoreCase);
    }
}
