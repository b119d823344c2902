using XView.Abstractions;
using XView.Core.Caching;

namespace XView.Core.Pipeline;

/// <summary>
/// 주 스레드가 발행한 <see cref="PageWindow"/>를 작업자 스레드에 건네는 우편함.
/// 값은 시퀀스 카운터로 찢김 없이 읽고, 키가 같은 재발행은 무시한다.
/// </summary>
internal sealed class WindowMailbox
{
    private const long Seed = unchecked((long)0xcbf29ce484222325);
    private const long Prime = 0x00000100000001B3;

    private PageWindow _window;
    private long _key;
    private long _sequence;
    private long _publishedCount;
    private int _pending;

    /// <summary>누계 발행 횟수.</summary>
    internal long PublishedCount => Interlocked.Read(ref _publishedCount);

    /// <summary>
    /// 주 스레드의 쓰기 지점 — 키가 직전 발행과 같으면 아무 일도 하지 않고 <c>false</c>를 돌려준다.
    /// </summary>
    internal bool Publish(in PageWindow window, ScaleTier tier)
    {
        var key = KeyOf(in window, tier);
        // An unchanged key means a repeat publish, which changes no state and does not wake the
        // worker.
        if (Volatile.Read(ref _key) == key)
            return false;

        // An odd sequence marks a write in progress; Read retries until it sees the same even
        // value before and after copying.
        Interlocked.Increment(ref _sequence);
        _window = window;
        Interlocked.Increment(ref _sequence);
        Volatile.Write(ref _key, key);
        Interlocked.Increment(ref _publishedCount);
        // Pending is set last, so a worker that sees it also sees the new window and key.
        Volatile.Write(ref _pending, 1);
        return true;
    }

    /// <summary>
    /// 작업자 스레드의 소비 — 대기 중인 게시가 없으면 <c>false</c>, 있으면 현재 윈도우를 읽어 돌려준다.
    /// </summary>
    internal bool TryTake(out PageWindow window)
    {
        // Exchange clears the flag as it reads, so each publish is taken by at most one call.
        if (Interlocked.Exchange(ref _pending, 0) == 0)
        {
            window = default;
            return false;
        }

        Read(out window);
        return true;
    }

    /// <summary>
    /// 현재 윈도우를 읽는다 — 쓰기 도중이거나 읽는 사이 시퀀스가 바뀌었으면 다시 읽는다.
    /// </summary>
    internal void Read(out PageWindow window)
    {
        long before;
        do
        {
            before = Volatile.Read(ref _sequence);
            window = _window;
        } while ((before & 1) != 0 || before != Volatile.Read(ref _sequence));
    }

    /// <summary>한 번이라도 발행됐으면 재계획을 요청한다.</summary>
    internal void RequestPlan()
    {
        // Before the first publish, _window is still default and there is nothing to plan against.
        if (Interlocked.Read(ref _publishedCount) == 0)
            return;

        Volatile.Write(ref _pending, 1);
    }

    /// <summary>
    /// 윈도우와 티어로 만든 FNV 방식의 키.
    /// </summary>
    internal static long KeyOf(in PageWindow window, ScaleTier tier) =>
        unchecked(((((((Seed ^ window.CurrentIndex) * Prime
                        ^ window.VisibleFirst) * Prime
                       ^ window.VisibleLast) * Prime
                      ^ (byte)tier) * Prime
                     ^ (int)window.Intent) * Prime
                    ^ (long)window.ReadingDirection) * Prime
                   ^ (long)MathF.Round(window.PageVelocity * WindowPlan.VelocityKeyScale) * Prime);
}
