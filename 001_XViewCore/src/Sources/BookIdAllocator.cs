using XView.Abstractions;

namespace XView.Core.Sources;

/// <summary>
/// 책 식별자를 1부터 차례로 발급한다. Interlocked 한 번으로 스레드 안전하다.
/// </summary>
public sealed class BookIdAllocator
{
    private ulong _last;

    /// <summary>
    /// The first id is 1 because the counter starts at zero and is incremented before use.
    /// </summary>
    public BookId Next() => new(Interlocked.Increment(ref _last));
}
