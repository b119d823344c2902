namespace XView.Core.Sources;

/// <summary>
/// 빌린 페이지 바이트의 수명 셈. 나간 빌림 수를 세고, 닫힌 뒤에는 새 빌림을 허락하지 않으며, 빌림이 모두 돌아오면 드레인을 끝낸다.
/// </summary>
internal sealed class PageBytesLifetime
{
    private readonly TaskCompletionSource _drained = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private int _outstanding;
    private int _disposed;

    public bool IsDisposed => Volatile.Read(ref _disposed) != 0;

    /// <summary>
    /// 나간 빌림 수.
    /// </summary>
    public int Outstanding => Volatile.Read(ref _outstanding);

    /// <summary>
    /// 새 빌림을 등록한다. 소스가 이미 닫혔으면 거절한다.
    /// </summary>
    public bool TryAcquire()
    {
        // Incrementing before checking the disposed flag closes the race: a drain that sees zero
        // outstanding has either already seen this increment or will be seen here as disposed.
        Interlocked.Increment(ref _outstanding);
        if (Volatile.Read(ref _disposed) == 0)
        {
            return true;
        }

        // 간발의 닫힘 사이로 새면 셈을 되돌려 드레인이 끝나게 한다.
        Release();
        return false;
    }

    public void Release()
    {
        // The drain completes only on the transition to zero after disposal; releases before
        // disposal just count down.
        if (Interlocked.Decrement(ref _outstanding) == 0 && Volatile.Read(ref _disposed) != 0)
        {
            _drained.TrySetResult();
        }
    }

    /// <summary>
    /// 닫힘을 표시하고 나간 빌림이 모두 돌아올 때까지 기다리는 작업을 돌려준다.
    /// </summary>
    public ValueTask WaitForDrainAsync()
    {
        // Calling this again just returns the same task; TrySetResult makes a second completion
        // harmless.
        Interlocked.Exchange(ref _disposed, 1);
        if (Volatile.Read(ref _outstanding) == 0)
        {
            _drained.TrySetResult();
        }

        return new ValueTask(_drained.Task);
    }
}
