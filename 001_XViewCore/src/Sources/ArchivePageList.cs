using XView.Abstractions;

namespace XView.Core.Sources;

/// <summary>
/// 열기 시점에 확정한 보여 줄 페이지와 사이드 파일 목록. 정렬과 인덱스는 이 시점에 고정하고
/// 이후 재계산하지 않는다.
/// </summary>
internal sealed class ArchivePageList
{
    /// <summary>
    /// Pages and EntryKeys share indices: page i is read from the entry keyed EntryKeys[i].
    /// </summary>
    public required PageEntry[] Pages { get; init; }

    /// <summary>페이지 인덱스에서 원본 엔트리 키(슬롯 공간)로 가는 매핑.</summary>
    public required string[] EntryKeys { get; init; }

    /// <summary>페이지에 포함되지 않았지만 알려진 키. ComicInfo.xml 등 사이드 파일 조회용.</summary>
    public required string[] SideFileKeys { get; init; }

    public required long TotalUncompressedBytes { get; init; }

    /// <summary>모든 페이지가 암호화되어 있을 때 성립. 잠금 UI의 근거다.</summary>
    public required bool IsFullyEncrypted { get; init; }
}
