namespace XView.Core.Library;

/// <summary>
/// 책(압축 모음) 출처 이름 판정.<para>
/// 파일 시스템을 읽지 않는 순수 이름 규칙이다 — 마지막 마디의 확장자만 본다.</para>
/// </summary>
public static class BookPathClassifier
{
    /// <summary>
    /// 책으로 여는 압축 확장자 목록(점 없이, 소문자).</summary>
    public static ReadOnlySpan<string> ArchiveExtensions => Extensions;

    /// <summary>
    /// 이름의 확장자가 책이 되는 압축 확장자인지 본다. 대소문자는 가리지 않는다.
    /// 이름만 읽고 파일 시스템에는 닿지 않는다.
    /// </summary>
    public static bool IsArchiveName(ReadOnlySpan<char> name)
    {
        // Both separator kinds are accepted, so the check works on Windows and Unix style paths
        // alike.
        int slash = name.LastIndexOfAny('/', '\\');
        ReadOnlySpan<char> leaf = slash < 0 ? name : name[(slash + 1)..];
        int dot = leaf.LastIndexOf('.');
        // A leading dot is treated as no extension, so ".zip" on its own is not a book.
        if (dot <= 0 || dot == leaf.Length - 1) // 이름이 없거나(".zip") 확장자가 없다("archive.").
        {
            return false;
        }
        ReadOnlySpan<char> extension = leaf[(dot + 1)..];
        // The length check skips the list scan for long extensions that could never match.
        return extension.Length <= MaxExtensionLength && Match(extension);
    }

    private static bool Match(ReadOnlySpan<char> extension)
    {
        foreach (string candidate in Extensions)
        {
            if (extension.Equals(candidate.AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// MaxExtensionLength is derived from this list. This field must stay declared above it, or
    /// static init order will see a null array.
    /// </summary>
    private static readonly string[] Extensions = ["zip", "cbz", "cbr", "rar", "7z", "cb7"];

    private static int LongestLength(string[] extensions)
    {
        int longest = 0;
        foreach (string extension in extensions)
        {
            longest = Math.Max(longest, extension.Length);
        }
        return longest;
    }

    private static readonly int MaxExtensionLength = LongestLength(Extensions);
}
