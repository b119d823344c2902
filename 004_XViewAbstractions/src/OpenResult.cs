/*
 * Holds either an opened page source or a failure kind with optional detail. The Ok and Fail
 * factories set Source only together with Error None, and IsSuccess reads that.
 */
namespace XView.Abstractions;

/// <summary>열기 결과다. 성공하면 소스를 소유한다.</summary>
public readonly struct OpenResult
{
    private OpenResult(IPageSource? source, OpenError error, string? detail)
    {
        Source = source;
        Error = error;
        Detail = detail;
    }

    /// <summary>성공에서만 존재하며 호출자가 해제한다.</summary>
    public IPageSource? Source { get; }

    public OpenError Error { get; }

    public string? Detail { get; }

    public bool IsSuccess => Error == OpenError.None;

    public static OpenResult Ok(IPageSource source)
    {
        ArgumentNullException.ThrowIfNull(source);
        return new OpenResult(source, OpenError.None, null);
    }

    /// <summary>
    /// Refusing None keeps a failure built here from reading as a success that has no source.
    /// </summary>
    public static OpenResult Fail(OpenError error, string? detail = null) =>
        error == OpenError.None
            ? throw new ArgumentOutOfRangeException(nameof(error), "실패 결과에 None 을 쓸 수 없다.")
            : new OpenResult(null, error, detail);
}
