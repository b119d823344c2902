namespace XView.Core.Duplicates;

using System.Collections.Generic;
/// <summary>같은 내용으로 보이는 파일 묶음. <see cref="KeepIndex"/>가 남길 파일이고 나머지가 지우기 대상이다</summary>
public sealed record DuplicateGroup(
    long SizeBytes,
    IReadOnlyList<string> FileNames,
    int KeepIndex) {
    public string KeepName => FileNames[KeepIndex];

    /// <summary>
    /// Assumes every name but the kept one is removed, so a one-file group reclaims 0 bytes.
    /// </summary>
    public int RemoveCount => FileNames.Count - 1;

    public long ReclaimableBytes => SizeBytes * RemoveCount;
}
