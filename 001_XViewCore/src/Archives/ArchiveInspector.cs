/*
 * Opens an archive once, copies each entry's facts and the solid and complete flags, and then
 * releases the library object on every path. Expected library exceptions become a failed
 * inspection through ArchiveFailureMap, and any other exception propagates.
 */
using SharpCompress.Archives;
using SharpCompress.Archives.Rar;
using XView.Abstractions;

namespace XView.Core.Archives;

/// <summary>
/// 열기에서 목록을 나열·검증한다. 솔리드 여부는 라이브러리의 <see cref="IArchive.IsSolid"/> 로 얻는다.
/// </summary>
internal static class ArchiveInspector
{
    public static ArchiveInspection Inspect(ArchiveFormat format, string path, in OpenOptions options)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);

        IArchive? archive = null;
        try
        {
            archive = ArchiveReaderFactory.Open(format, path, in options);

            return new ArchiveInspection
            {
                Entries = Collect(archive),
                IsSolid = archive.IsSolid,
                IsComplete = archive.IsComplete
            };
        }
        catch (Exception exception) when (ArchiveFailureMap.IsExpected(exception))
        {
            return ArchiveInspection.Failed(ArchiveFailureMap.ToOpenError(exception), exception.Message);
        }
        finally
        {
            // This runs on both the success and the failure path. Collect has already copied
            // everything into plain records, so nothing returned depends on the disposed archive.
            archive?.Dispose();
        }
    }

    private static ArchiveEntryFacts[] Collect(IArchive archive)
    {
        var list = new List<ArchiveEntryFacts>();

        foreach (var entry in archive.Entries)
        {
            var key = entry.Key;
            // Keys are changed to forward slashes, matching the lookup keys in
            // PooledArchiveReader. A null or empty key becomes an empty string and is marked as a
            // directory, so it is never offered as a readable file.
            list.Add(new ArchiveEntryFacts(
                key == null ? string.Empty : key.Replace('\\', '/'),
                entry.Size,
                ToOffset(entry.LastModifiedTime),
                entry.IsDirectory || string.IsNullOrEmpty(key),
                entry.IsEncrypted));
        }

        return list.ToArray();
    }

    private static DateTimeOffset? ToOffset(DateTime? modified)
    {
        if (!modified.HasValue)
        {
            return null;
        }

        // Local values are converted to UTC; for example, 12:00 Local on a UTC+9 host becomes
        // 03:00 with a zero offset. Utc values pass through unchanged.
        var value = modified.Value;

        // Kind 가 Unspecified 면 UTC 로 가정한다.
        return value.Kind == DateTimeKind.Unspecified
            ? new DateTimeOffset(value, TimeSpan.Zero)
            : new DateTimeOffset(value.ToUniversalTime(), TimeSpan.Zero);
    }
}
