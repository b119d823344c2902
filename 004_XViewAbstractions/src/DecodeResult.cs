using System.Diagnostics;

namespace XView.Abstractions;

/// <summary>성공 또는 값이 있는 원인이 구분된 전경 소유 결과다.</summary>
[DebuggerDisplay("{ToString(),nq}")]
public readonly struct DecodeResult
{
    /// <summary>
    /// Private so that results come only from Ok or Fail, which keeps a buffer present only when
    /// Error is None.
    /// </summary>
    private DecodeResult(PixelBuffer? buffer, in DecodePlan plan, DecodeError error, string? detail)
    {
        Buffer = buffer;
        Plan = plan;
        Error = error;
        Detail = detail;
    }

    /// <summary>성공에서만 존재하는 소유 저장소다.</summary>
    public PixelBuffer? Buffer { get; }

    /// <summary>요청된 만들기 전에 확정된 모형이다.</summary>
    public DecodePlan Plan { get; }

    /// <summary>실패 분기이며 성공은 <see cref="DecodeError.None"/>이다.</summary>
    public DecodeError Error { get; }

    /// <summary>기계 원인에 덧붙이는 사람을 위한 짧은 설명이다.</summary>
    public string? Detail { get; }

    /// <summary>성공 분기 판단이다.</summary>
    public bool IsSuccess => Error is DecodeError.None;

    /// <summary>성공이며 호출자가 전경 수명에 맞춰 해제해야 하는 결과를 만든다.</summary>
    public static DecodeResult Ok(PixelBuffer ownedBuffer, in DecodePlan plan)
    {
        // A success without a buffer would break the rule that IsSuccess implies a buffer the
        // caller must dispose.
        ArgumentNullException.ThrowIfNull(ownedBuffer);
        return new DecodeResult(ownedBuffer, plan, DecodeError.None, null);
    }

    /// <summary>저장소 없는 실패를 만든다.</summary>
    public static DecodeResult Fail(DecodeError error, string? detail = null)
    {
        // None is reserved for success; allowing it here would give an IsSuccess result with no
        // buffer.
        if (error == DecodeError.None)
        {
            throw new ArgumentOutOfRangeException(nameof(error), "실패 결과에 None 을 쓸 수 없다.");
        }

        // A failure carries a default plan, so its sizes are all zero and should not be read.
        return new DecodeResult(null, default, error, detail);
    }
}
