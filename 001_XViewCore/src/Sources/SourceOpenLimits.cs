/*
 * Resolves the per-entry and total byte caps from OpenOptions, using 256 MiB per entry and 8 GiB
 * in total whenever an option is zero or negative.
 */
using XView.Abstractions;

namespace XView.Core.Sources;

/// <summary>
/// 원시 리더가 받아들이는 엔트리 크기와 전체 크기의 상한이다.
/// </summary>
internal readonly record struct SourceOpenLimits(long MaxEntryBytes, long MaxTotalBytes)
{
    public const long DefaultMaxEntryBytes = 256L * 1024 * 1024;
    public const long DefaultMaxTotalBytes = 8L * 1024 * 1024 * 1024;

    public static SourceOpenLimits From(in OpenOptions options) => new(
        options.MaxEntryBytes > 0 ? options.MaxEntryBytes : DefaultMaxEntryBytes,
        options.MaxTotalBytes > 0 ? options.MaxTotalBytes : DefaultMaxTotalBytes);
}
