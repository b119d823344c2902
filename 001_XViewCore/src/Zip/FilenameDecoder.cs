using System.Text;

namespace XView.Core.Zip;

/// <summary>
/// Decodes a ZIP entry name under the encoding the core resolved, replacing the old limitation of
/// UTF-8-or-Latin-1.
/// </summary>
/// <remarks>
/// CP949/Shift_JIS need the code-page provider registered globally: <c>Encoding.GetEncoding(949)</c>
/// only resolves when <see cref="CodePagesEncodingProvider.Instance"/> has been registered first.
///
/// UTF-8 uses a non-throwing encoding so a name that contains a stray high-bit byte still
/// renders rather than throwing.
/// </remarks>
internal static class FilenameDecoder
{
    /// <summary>
    /// UTF-8 without a byte-order mark that substitutes U+FFFD for an invalid sequence instead of throwing.
    /// </summary>
    private static readonly UTF8Encoding LenientUtf8 = new(encoderShouldEmitUTF8Identifier: false);

    /// <summary>
    /// This runs before any Resolve or Decode call, so code pages 949 and 932 resolve through the
    /// registered provider.
    /// </summary>
    static FilenameDecoder() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>
    /// Decodes <paramref name="nameBytes"/> under <paramref name="codePage"/> and normalises path
    /// separators to <c>/</c>.
    /// </summary>
    /// <remarks>
    /// Ridden-along normalisation &#x2014; see the <see cref="ArchiveEntry.Path"/> contract.
    /// Real archives carry both: ALZ names use <c>\</c> natively, and ZIP names of either kind hand-crafted
    /// with it. Targeted rather than global, because a decoded archive name is never meant to contain a
    /// backslash, so the replacement is always correcting a separator.
    /// </remarks>
    public static string Decode(ReadOnlySpan<byte> nameBytes, int codePage)
    {
        // An empty name skips encoding resolution, so an unusable code page costs nothing here.
        if (nameBytes.IsEmpty)
            return string.Empty;

        string decoded = Resolve(codePage).GetString(nameBytes);

        // No backslash in the source -> no string to replace; the overwhelmingly common case.
        return decoded.Contains('\\', StringComparison.Ordinal) ? decoded.Replace('\\', '/') : decoded;
    }

    /// <summary>Resolves a numeric code page against the .NET encoding providers. Does not normalise
    /// separators &#x2014; that is <see cref="Decode"/>'s job, so the two stay independently testable.</summary>
    public static Encoding Resolve(int codePage)
    {
        if (codePage == FilenameEncodingDetector.Utf8CodePage)
            return LenientUtf8;

        // Either exception means the number names no usable encoding. Latin-1 maps every byte to
        // one character, so the name still decodes with as many characters as it has bytes.
        try
        {
            return Encoding.GetEncoding(codePage);
        }
        catch (NotSupportedException)
        {
            return Encoding.Latin1;
        }
        catch (ArgumentException)
        {
            return Encoding.Latin1;
        }
    }
}
