using SharpCompress.Archives.Rar;
using SharpCompress.Readers;

namespace XView.App.Upscale;

internal static partial class ArchiveEntryReader
{
    /// <summary>
    /// Lazy like the ZIP path: the archive opens on the first MoveNext and closes when the
    /// enumeration ends, so an entry's stream is only usable while enumerating.
    /// </summary>
    private static IEnumerable<ArchiveSourceEntry> EnumerateRar(string archivePath)
    {
        using var archive = RarArchive.OpenArchive(new FileInfo(archivePath), new ReaderOptions());
        foreach (var entry in archive.Entries)
        {
            yield return Describe(entry, entry.OpenEntryStream);
        }
    }
}
