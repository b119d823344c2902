namespace XView.Abstractions;

/// <summary>소스가 읽기 전략을 고를 때 쓰는 계약이다.</summary>
/// <param name="SupportsRandomAccess">임의 접근이 가능하면 true다.</param>
/// <param name="HasKnownSizes">각 페이지의 디코드 크기를 미리 알면 true다.</param>
/// <param name="EstimatedPrepareBytes">PrepareAsync가 임시 저장에 쓸 것으로 보는 바이트 수다.</param>
/// <param name="ReadIsCpuBound">읽기 비동기 반환이 압축 해제 때문에 길어질 수 있으면 true다.</param>
public readonly record struct SourceCapabilities(
    bool SupportsRandomAccess,
    bool HasKnownSizes,
    long EstimatedPrepareBytes,
    bool ReadIsCpuBound);
