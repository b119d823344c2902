using XView.Abstractions;

namespace XView.Core.Raster;

/// <summary>
/// 픽셀을 실제로 읽은(혹은 읽지 못한) 결과 — 예외 대신 값. <see cref="Pixels"/>는 소유권과 함께 건네지며,
/// <c>using var result = reader.ReadRegion(...)</c> 이 표준이다. 실패 경로도 구조체만으로 표현한다.
/// </summary>
public readonly struct RasterReadResult
{
    /// <summary>
    /// Only Ok and Fail build values, so Pixels is non-null exactly when Error is None, except for
    /// default(RasterReadResult).
    /// </summary>
    private RasterReadResult(
        PixelBuffer? pixels, in RasterLevel level, in RasterRegion region,
        long blocksRead, bool isOpaque, RasterError error, string? detail) =>
        (Pixels, Level, Region, BlocksRead, IsOpaque, Error, Detail) =
        (pixels, level, region, blocksRead, isOpaque, error, detail);

    /// <summary>요청된 영역과 정확히 일치하는 읽기 결과 버퍼 — 호출부가 <c>using</c>으로 Dispose 한다.</summary>
    public PixelBuffer? Pixels { get; }

    public RasterLevel Level { get; }

    public RasterRegion Region { get; }

    /// <summary>이 읽기에서 해석한 블록 수.</summary>
    public long BlocksRead { get; }

    /// <summary><i>잠정</i> 불투명도 — 단조 게이트가 성공 건만 누적·기각한다. 실패·취소 건은 이 값이 무엇이든 게이트를 건드리지 않는다.</summary>
    public bool IsOpaque { get; }

    public RasterError Error { get; }

    public string? Detail { get; }

    public bool IsSuccess => Error == RasterError.None;

    /// <summary>
    /// 성공 결과 — <paramref name="ownedPixels"/>는 이 순간부터 호출부가 Dispose 할 의무를 진다.
    /// <paramref name="isOpaque"/>는 잠정값이다(단조 게이트가 구조에서 결정 — 판독부의 값은 권고).
    /// </summary>
    public static RasterReadResult Ok(
        PixelBuffer ownedPixels, in RasterLevel level, in RasterRegion region,
        long blocksRead, bool isOpaque)
    {
        // A success must carry a buffer for the caller to dispose.
        ArgumentNullException.ThrowIfNull(ownedPixels);
        return new RasterReadResult(ownedPixels, in level, in region, blocksRead, isOpaque, RasterError.None, null);
    }

    public static RasterReadResult Fail(RasterError error, string? detail = null)
    {
        // None is the success marker; it cannot describe a failure.
        if (error == RasterError.None)
        {
            throw new ArgumentOutOfRangeException(nameof(error), "실패 결과에 None 을 쓸 수 없다.");
        }

        // A failure carries no pixels, a zero block count and a default level and region, so those
        // fields mean nothing when IsSuccess is false.
        return new RasterReadResult(null, default, default, 0, false, error, detail);
    }
}
