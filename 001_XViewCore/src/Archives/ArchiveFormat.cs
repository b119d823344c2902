namespace XView.Core.Archives;

/// <summary>The two archive formats SharpCompress serves behind one interface.</summary>
internal enum ArchiveFormat
{
    /// <summary>
    /// The values are passed to the archive factory when the archive is opened.
    /// </summary>
    Rar,
    SevenZip,
}
