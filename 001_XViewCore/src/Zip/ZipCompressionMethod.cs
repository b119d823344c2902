namespace XView.Core.Zip;

/// <summary>
/// The on-disk compression descriptor of one ZIP entry.
/// </summary>
/// <remarks>
/// <para>
/// <b>This enum reports metadata, nothing more.</b> A value of <see cref="Deflate"/>
/// says the entry's bytes were compressed with DEFLATE — it says nothing about
/// whether <i>this</i> XView build can decompress them. That second question is
/// answered solely by asking SharpCompress (see <see cref="ZipInspector"/>).
/// </para>
/// <para>
/// The values are the ZIP application-note APPNOTE.TXT §4.4.5 compression method
/// field. Methods this enum does not name are reported as <see cref="Unknown"/>.
/// </para>
/// </remarks>
public enum ZipCompressionMethod
{
    /// <summary>No compression; the entry's bytes are stored verbatim.</summary>
    Stored = 0,

    /// <summary>LZW variant, method 1.</summary>
    Shrunk = 1,

    /// <summary>Sliding dictionary with Shannon-Fano trees, method 6.</summary>
    Imploded = 6,

    /// <summary>DEFLATE (RFC 1951), method 8.</summary>
    Deflate = 8,

    /// <summary>DEFLATE64 (enhanced deflate), method 9.</summary>
    Deflate64 = 9,

    /// <summary>Method 12.</summary>
    Bzip2 = 12,

    /// <summary>Method 14.</summary>
    Lzma = 14,

    /// <summary>Method 93.</summary>
    Zstandard = 93,

    /// <summary>Method 95.</summary>
    Xz = 95,

    /// <summary>Method 96.</summary>
    JpegRecompressed = 96,

    /// <summary>Method 97.</summary>
    WavPack = 97,

    /// <summary>Method 98.</summary>
    Ppmd = 98,

    /// <summary>
    /// WinZip AES encryption marker, method 99. The entry's REAL method is carried in the
    /// trailing AES extra-data field and is not surfaced.
    /// </summary>
    AesEncrypted = 99,

    /// <summary>An assigned method this enum does not name.</summary>
    Unknown = 0x7fff,
}
