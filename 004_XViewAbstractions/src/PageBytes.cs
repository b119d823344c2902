/*
 * Carries either one page's bytes or a read failure. A successful instance holds its owner until
 * Dispose hands it back through Release. A failed one, made by Fail, never has an owner, and Fail
 * rejects SourceError.None.
 */
namespace XView.Abstractions;

/// <summary>한 페이지의 바이트 결과다. <see cref="IPageSource"/>의 pooled payload 단일 반환 모델.</summary>
public sealed class PageBytes : IDisposable
{
    private IPageBytesOwner? _owner;
    private ReadOnlyMemory<byte> _memory;

    internal PageBytes(IPageBytesOwner owner, int pageIndex, ReadOnlyMemory<byte> memory, bool isZeroCopy)
    {
        _owner = owner;
        _memory = memory;
        PageIndex = pageIndex;
        IsZeroCopy = isZeroCopy;
        Error = SourceError.None;
    }

    private PageBytes(int pageIndex, SourceError error, string? detail)
    {
        PageIndex = pageIndex;
        Error = error;
        Detail = detail;
    }

    public int PageIndex { get; }

    public ReadOnlyMemory<byte> Memory => _memory;

    public ReadOnlySpan<byte> AsSpan() => _memory.Span;

    public bool IsZeroCopy { get; }

    public SourceError Error { get; }

    public string? Detail { get; }

    public bool IsSuccess => Error == SourceError.None;

    /// <summary>읽기 실패를 표현하는 결과를 만든다.</summary>
    public static PageBytes Fail(int pageIndex, SourceError error, string? detail = null) =>
        error == SourceError.None
            ? throw new ArgumentOutOfRangeException(nameof(error), "실패 결과에 None 을 쓸 수 없다.")
            : new PageBytes(pageIndex, error, detail);

    /// <summary>바이트를 반환한다. 여러 번 호출해도 안전하다.</summary>
    public void Dispose()
    {
        // The atomic exchange lets only the first of repeated or concurrent Dispose calls reach
        // Release, and every later call sees null and returns.
        var owner = Interlocked.Exchange(ref _owner, null);
        if (owner is null)
        {
            return;
        }

        // Memory is cleared before Release, so this instance stops exposing bytes that the owner
        // is taking back.
        _memory = default;
        owner.Release(this);
    }
}
