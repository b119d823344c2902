namespace XView.App.Rendering;

/// <summary>첫 쪽이 그려졌거나 시한이 지났는지를 판정한다.</summary>
/// <remarks>타이머·창의 스레드·스윕에서 분리해 단위 테스트에서 쓴다.</remarks>
internal sealed class FirstPageSignal
{
    private readonly long _deadlineTicks;
    private long _armedAt;
    private bool _armed;

    internal FirstPageSignal(TimeSpan deadline, long tickFrequency)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(tickFrequency);
        // Converts the deadline to timestamp ticks, for example 2 s at 10,000,000 ticks per second
        // gives 20,000,000.
        _deadlineTicks = (long)(deadline.TotalSeconds * tickFrequency);
    }

    internal void Arm(long timestamp)
    {
        _armedAt = timestamp;
        _armed = true;
    }

    internal void Disarm() => _armed = false;

    /// <summary>첫 쪽이 그려지거나 걸어 둔 뒤로 시한이 지나면 <see langword="true"/>. 알린 뒤에는 다시 걸 때까지 알리지 않는다.</summary>
    internal bool Observe(bool painted, long timestamp)
    {
        // Once it has fired, it stays quiet until Arm is called again.
        if (!_armed) return false;
        // A painted page fires at once; otherwise only after the deadline.
        if (!painted && timestamp - _armedAt < _deadlineTicks) return false;
        _armed = false;
        return true;
    }
}
