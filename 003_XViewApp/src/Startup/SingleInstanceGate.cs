namespace XView.App.Startup;

/// <summary>
/// 이름 있는 뮤텍스 하나. 먼저 만든 프로세스가 주 인스턴스이고, 프로세스가 끝날 때까지 쥔다.
/// </summary>
internal sealed class SingleInstanceGate : IDisposable
{
    private readonly Mutex _mutex;

    private SingleInstanceGate(Mutex mutex, bool isPrimary)
    {
        _mutex = mutex;
        IsPrimary = isPrimary;
    }

    /// <summary>True when this process created the mutex and so owns it.</summary>
    internal bool IsPrimary { get; }

    internal static SingleInstanceGate Acquire(string mutexName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(mutexName);
        // Ownership is requested only together with creation: a second launch opens the existing
        // mutex without waiting on it.
        var mutex = new Mutex(initiallyOwned: true, mutexName, out bool createdNew);
        return new SingleInstanceGate(mutex, createdNew);
    }

    public void Dispose()
    {
        // Released on the thread that created it (Main's), as a mutex requires.
        if (IsPrimary)
        {
            _mutex.ReleaseMutex();
        }

        _mutex.Dispose();
    }
}
