namespace XView.App.Rendering;

/// <summary>옮겨 떠난 책을 닫고 그 완료까지 지켜본다.</summary>
/// <remarks>닫기 실패는 닫은 줄에서 삼키지 않고 <c>onFailure</c>로 올린다. 닫히지 않은 책은 파일 잠금과 압축 파일 핸들을 쥔 채 남는다.</remarks>
internal sealed class BookRetirement
{
    private readonly System.Action<Exception> _onFailure;
    private readonly System.Threading.Lock _gate = new();
    private readonly List<System.Threading.Tasks.Task> _closing = new();
    private int _closedCount;

    public BookRetirement(System.Action<Exception> onFailure)
    {
        ArgumentNullException.ThrowIfNull(onFailure);
        _onFailure = onFailure;
    }

    /// <summary>지금까지 끝낸 닫기 횟수.</summary>
    public int ClosedCount => System.Threading.Volatile.Read(ref _closedCount);

    /// <summary>완료되지 않은 남은 닫기.</summary>
    public int InFlight
    {
        get
        {
            // Counting under the lock keeps it consistent with Retire pruning the list.
            using var _ = _gate.EnterScope();
            int n = 0;
            for (int index = 0; index < _closing.Count; index++)
                if (!_closing[index].IsCompleted) n++;
            return n;
        }
    }

    /// <summary>떠난 책을 닫기 시작한다. 이미 닫힌 책은 건너뛴다.</summary>
    public void Retire(BookView ownedBook)
    {
        ArgumentNullException.ThrowIfNull(ownedBook);
        // A book already closed is not tracked; a second close would do nothing.
        if (ownedBook.IsClosed) return;

        // Closing starts outside the lock, so a synchronous part of DisposeAsync never runs while
        // the lock is held.
        var closing = CloseAsync(ownedBook);
        using (_gate.EnterScope())
        {
            // 끝난 것은 떼어 내 잡는 작업을 늘리지 않는다.
            for (int index = _closing.Count - 1; index >= 0; index--)
                if (_closing[index].IsCompleted) _closing.RemoveAt(index);
            _closing.Add(closing);
        }
    }

    /// <summary>남은 닫기를 모두 기다린다. 닫기 장애를 여기서 완료 형태로 바꾸지 않는다. <c>onFailure</c>로 이미 알렸다.</summary>
    public System.Threading.Tasks.Task DrainAsync()
    {
        System.Threading.Tasks.Task[] closing;
        using (_gate.EnterScope())
        {
            // The list is emptied in the snapshot, so a later Retire adds to a fresh list that
            // this drain does not wait for.
            closing = _closing.ToArray();
            _closing.Clear();
        }
        // CloseAsync catches every failure, so this task does not fault because of a failed close.
        return System.Threading.Tasks.Task.WhenAll(closing);
    }

    private async System.Threading.Tasks.Task CloseAsync(BookView ownedBook)
    {
        try
        {
            await ownedBook.DisposeAsync().ConfigureAwait(false);
            // Counted only on success; failures go to onFailure instead.
            System.Threading.Interlocked.Increment(ref _closedCount);
        }
        catch (Exception disposeFailure)
        {
            _onFailure(disposeFailure);
        }
    }
}
