namespace XView.Core.Archives;

/// <summary>압축 안 한 항목의 무해한 열람 사실. 암호는 바이트를 풀기 전에 검출하는 근거가 된다.</summary>
internal readonly record struct ArchiveEntryFacts(
    string Key,
    long Size,
    DateTimeOffset? Modified,
    bool IsDirectory,
    bool IsEncrypted);
