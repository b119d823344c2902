using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using XView.Core.Zip;

namespace XView.App.Upscale;

/// <summary>
/// 원본 압축 파일의 항목을 나열하고 항목별 스트림을 연다.
/// ZIP은 System.IO.Compression 목록/스트림 API를, RAR은 SharpCompress 아카이브 API를 사용한다.
/// </summary>
internal static partial class ArchiveEntryReader
{
    internal static bool CanRead(string? path) => IsZip(path) || UpscaleArchivePlacement.IsRar(path);

    internal static IEnumerable<ArchiveSourceEntry> Enumerate(string archivePath)
    {
        // Anything not named as RAR goes the ZIP path, including paths CanRead would reject.
        if (!UpscaleArchivePlacement.IsRar(archivePath))
        {
            return EnumerateZip(archivePath);
        }

        return EnumerateRar(archivePath);
    }

    private static IEnumerable<ArchiveSourceEntry> EnumerateZip(string archivePath)
    {
        // The iterator is lazy: the archive opens on first MoveNext and closes when enumeration
        // ends or is disposed, so entry.Open is only usable while enumerating. Names decode as the
        // viewer decodes them, so a legacy CP949 name matches the page it shows.
        using var archive = ZipFile.Open(archivePath, ZipArchiveMode.Read, ZipCentralDirectoryParser.NameEncoding(archivePath));
        foreach (var entry in archive.Entries)
        {
            yield return new ArchiveSourceEntry(
                entry.FullName,
                entry.FullName.EndsWith('/'),
                entry.LastWriteTime,
                entry.Open);
        }
    }

    private static ArchiveSourceEntry Describe(SharpCompress.Common.IEntry entry, Func<Stream> open) => new(
        (entry.Key ?? string.Empty).Replace('\\', '/'),
        entry.IsDirectory,
        entry.LastModifiedTime is not { } modified
            ? DateTimeOffset.MinValue
            : new DateTimeOffset(DateTime.SpecifyKind(modified, DateTimeKind.Local)),
        open);

    /// <summary>
    /// Only .zip and .cbz count, compared case-insensitively.
    /// </summary>
    private static bool IsZip(string? path) => path is not null &&
                                               (string.Equals(Path.GetExtension(path), ".zip", StringComparison.OrdinalIgnoreCase) ||
                                                string.Equals(Path.GetExtension(path), ".cbz", StringComparison.OrdinalIgnoreCase));
}
