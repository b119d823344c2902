using XView.Abstractions;

namespace XView.Core.Sources;

/// <summary>페이지 목록이다. 배열 인덱스와 페이지 번호는 같은 값이다.</summary>
internal sealed class ZipPageList
{
    /// <summary>
    /// Pages and EntryIndices share an index, so their lengths must match.
    /// </summary>
    public required PageEntry[] Pages { get; init; }

    /// <summary>배열 위치가 곧 페이지 번호이고, 값은 원시 리더의 엔트리 번호다.</summary>
    public required int[] EntryIndices { get; init; }

    public required long TotalUncompressedBytes { get; init; }
    public required bool IsFullyEncrypted { get; init; }
}
