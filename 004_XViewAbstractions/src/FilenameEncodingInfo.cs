namespace XView.Abstractions;

/// <summary>엔트리 이름에 쓰인 것으로 판정한 코드 페이지다.</summary>
/// <param name="IsExplicitOverride">호출자가 코드 페이지를 정해 넘겼으면 true다. 아카이브 플래그로 정한 UTF-8 은 false다.</param>
public readonly record struct FilenameEncodingInfo(int CodePage, double Confidence, bool IsExplicitOverride);
