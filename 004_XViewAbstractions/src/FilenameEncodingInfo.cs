namespace XView.Abstractions;

/// <summary>엔트리 이름에 쓰인 것으로 판정한 코드 페이지다.</summary>
/// <param name="IsExplicitOverride">사용자나 아카이브 플래그가 정한 값이면 true다.</param>
public readonly record struct FilenameEncodingInfo(int CodePage, double Confidence, bool IsExplicitOverride);
