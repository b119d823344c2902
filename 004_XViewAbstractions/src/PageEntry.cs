namespace XView.Abstractions;

/// <summary>읽기 순서의 한 페이지 항목이다.</summary>
/// <param name="Index">공개 읽기 순서의 0 기반 색인이다.</param>
/// <param name="Name">아카이브 내부 이름이다.</param>
/// <param name="EncodedSize">압축된 크기다.</param>
/// <param name="FormatHint">이미지 형식 추정값이다.</param>
/// <param name="KnownSize">디코드 후 크기를 알 때만 값이 있다.</param>
/// <param name="Modified">수정 시점을 알 때만 값이 있다.</param>
public sealed record PageEntry(
    int Index,
    string Name,
    long EncodedSize,
    ImageFormatHint FormatHint,
    PageDimensions? KnownSize,
    DateTimeOffset? Modified);
