using XView.Core.Geo;

namespace XView.Core.Raster;

/// <summary>
/// 래스터 파일을 여는 결과 — 예외 대신 값. 성공 시 소유권이 넘어간 리더와 함께 <see cref="Geo"/> 지리 참조를 전한다.
/// 지리 캐리어는 리더 안에 두지 않는다. 값 없는 참조는 일반 RGB.
/// </summary>
public readonly struct RasterOpenResult
{
    /// <summary>
    /// Only Ok and Fail build values, so a success always has a reader and a failure never does;
    /// default(RasterOpenResult) is the exception.
    /// </summary>
    private RasterOpenResult(
        IRasterReader? reader, RasterError error, string? detail, GeoReference geo) =>
        (Reader, Error, Detail, Geo) = (reader, error, detail, geo);

    /// <summary>파일 최초 열기/탐색이 성공하면 non-null; 이 객체가 수명을 소유(Dispose 로 핸들 반납).</summary>
    public IRasterReader? Reader { get; }

    /// <summary>지리 참조 — <see cref="Ok(IRasterReader, GeoReference)"/> 로 건네진 값, 기본은 일반 RGB.</summary>
    public GeoReference Geo { get; }

    public RasterError Error { get; }

    /// <summary>디버깅 보조(파일 경로·원인 예외 메시지) — 분기는 <see cref="Error"/> 만으로 한다.</summary>
    public string? Detail { get; }

    /// <summary>
    /// Success depends only on Error, so a default struct reads as success with a null Reader;
    /// callers also check Reader for null.
    /// </summary>
    public bool IsSuccess => Error == RasterError.None;

    /// <summary>성공 결과 — 리더는 이 순간부터 호출부가 Dispose 할 의무를 가진다.</summary>
    public static RasterOpenResult Ok(IRasterReader ownedReader) =>
        Ok(ownedReader, GeoReference.None);

    /// <summary>지리 참조가 실린 성공 결과(GeoTIFF).</summary>
    public static RasterOpenResult Ok(IRasterReader ownedReader, GeoReference geo)
    {
        // A null reader would give a success with nothing to dispose, so it is rejected.
        ArgumentNullException.ThrowIfNull(ownedReader);
        return new RasterOpenResult(ownedReader, RasterError.None, null, geo);
    }

    public static RasterOpenResult Fail(RasterError error, string? detail = null)
    {
        // None is the success marker; allowing it here would make a failure read as success with
        // no reader.
        if (error == RasterError.None)
        {
            throw new ArgumentOutOfRangeException(nameof(error), "실패 결과에 None 을 쓸 수 없다.");
        }

        return new RasterOpenResult(null, error, detail, GeoReference.None);
    }
}
