namespace XView.Core.Duplicates;

/// <summary>묶음에서 지울 파일 하나와 그 대신 남는 파일</summary>
/// <param name="KeepName">남는 파일의 파일 이름</param>
/// <param name="RemoveName">지워질 파일의 파일 이름</param>
public sealed record DuplicateRemoval(string KeepName, string RemoveName);
