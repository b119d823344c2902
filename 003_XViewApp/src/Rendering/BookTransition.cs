using XView.Abstractions;

namespace XView.App.Rendering;

/// <summary>책이 옮아가는 기다림을 판정한다 — <see cref="Poll"/>이 옮아갈지를 정하고, 넘겨받기와 닫기는 부르는 쪽이 한다.</summary>
/// <remarks>
/// 새 책은 첫 쪽이 준비되거나 최대 대기 창이 지나면 보이는 책을 밀어낸다. 새 document가 오면
/// 기다리던 document는 버려지고 그 동안 보이던 document가 유지된다 — 빈 화면이 비치지 않는다.
/// </remarks>
internal sealed class BookTransition
{
    /// <summary>첫 쪽이 준비되지 않아도 새 책으로 옮아가는 기본 시한(밀리초).</summary>
    public const int DefaultDeadlineMilliseconds = 2000;

    private readonly int _deadlineMilliseconds;

    private BookView? _pending;
    private IDisposable? _pendingWake;
    private long _startedTicks;

    /// <summary>첫 쪽을 기다리는 시한을 정한다.</summary>
    /// <param name="deadlineMilliseconds">기다릴 수 있는 시간, 밀리초. 0보다 커야 한다.</param>
    public BookTransition(int deadlineMilliseconds = DefaultDeadlineMilliseconds)
    {
        // A zero deadline would time out on the first poll, so it is rejected.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(deadlineMilliseconds);
        _deadlineMilliseconds = deadlineMilliseconds;
    }

    /// <summary>열기가 진행 중이면 <see langword="true"/>.</summary>
    public bool IsPending => _pending is not null;

    /// <summary>새 <c>open</c>이 옮아가려는 도중 밀려난 책의 수.</summary>
    public int SupersededCount { get; private set; }

    /// <summary>열기에 실패한 책의 수.</summary>
    public int FailedCount { get; private set; }

    /// <summary>열기 시한을 넘겨 옮아간 책의 수.</summary>
    public int TimedOutCount { get; private set; }

    /// <summary>새 책을 옮아가는 기다림을 시작한다. 도중 밀려난 책은 그 책이 닫힐 수 있도록 내준다.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="incoming"/> 또는 <paramref name="wake"/>가 <see langword="null"/>이다.</exception>
    public BookView? Begin(BookView incoming, Action wake)
    {
        ArgumentNullException.ThrowIfNull(incoming);
        ArgumentNullException.ThrowIfNull(wake);

        // Any earlier pending book is detached and its wake released before the new one takes the
        // slot.
        var superseded = Detach();
        if (superseded is not null)
            SupersededCount++;

        _pending = incoming;
        _pendingWake = incoming.Provider.SubscribeWake(wake);
        // The deadline counts from when this book began waiting, not from the first poll.
        _startedTicks = System.Diagnostics.Stopwatch.GetTimestamp();
        return superseded;
    }

    /// <summary>열기가 진행 중이 아니면 <see cref="BookSwapDecision.Wait"/>.</summary>
    public BookSwapDecision Poll(int targetPixelWidth, int targetPixelHeight, ReadingDirection direction)
    {
        var book = _pending;
        if (book is null) return BookSwapDecision.Wait;

        var provider = book.Provider;
        // A failed open is reported right away instead of waiting for the deadline.
        if (provider.Readiness.State == BookReadyState.Failed)
        {
            FailedCount++;
            return BookSwapDecision.Failed;
        }

        if (provider.PageCount > 0)
        {
            int first = book.CurrentIndex;
            var window = new PageWindow(first, first, first, direction,
                targetPixelWidth, targetPixelHeight,
                pageVelocity: 0, firstVisibleOffset: 0,
                intent: NavigationIntent.Jump);
            // The first page is prioritised on every poll so it loads before anything else.
            provider.Prioritize(ref window);

            var state = provider.GetPageState(first);
            if ((state & PageState.Failed) != 0)
            {
                FailedCount++;
                return BookSwapDecision.Failed;
            }

            // Ready only once the first page's decoded pixels are resident, so the swap never shows
            // a blank page and a decode failure is still reported above.
            if ((state & PageState.Cached) != 0)
                return BookSwapDecision.Ready;
        }

        // With no pages known yet, only the deadline can end the wait.
        if (System.Diagnostics.Stopwatch.GetElapsedTime(_startedTicks).TotalMilliseconds
            < _deadlineMilliseconds)
        {
            return BookSwapDecision.Wait;
        }

        TimedOutCount++;
        return BookSwapDecision.TimedOut;
    }

    /// <summary>옮아갈 책과 그 깨어남 구독을 넘겨준다.</summary>
    public BookView Take(out IDisposable? wake)
    {
        // Calling Take with nothing pending is a caller error, so it throws instead of returning
        // null.
        var book = _pending ?? throw new InvalidOperationException(
            "기다리는 책이 없는데 넘겨받으려 했다.");
        // Ownership of the wake subscription passes to the caller, who must dispose it.
        wake = _pendingWake;
        _pending = null;
        _pendingWake = null;
        return book;
    }

    /// <summary>창이 닫히거나 적재기를 놓기 직전, 아직 옮기지 못한 대기를 버린다.</summary>
    public BookView? Abandon() => Detach();

    private BookView? Detach()
    {
        _pendingWake?.Dispose();
        _pendingWake = null;
        var book = _pending;
        _pending = null;
        return book;
    }
}
