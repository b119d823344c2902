using System.Diagnostics;

namespace XView.App.Rendering;

/// <summary>
/// Pages crossed per second over a short sampling window.
/// </summary>
/// <remarks>
/// <para>
/// The first call only starts the window and reads zero. Each later reading covers the
/// time since the previous one and replaces it outright.
/// </para>
/// </remarks>
internal sealed class PageVelocityMeter
{
    /// <summary>
    /// Window in seconds: readings closer than 100 ms apart keep the previous velocity to avoid
    /// noisy spikes.
    /// </summary>
    private const double Window = 0.10;

    private long _ticks;
    private int _index;
    private float _velocity;

    public float PagesPerSecond => _velocity;

    /// <summary>
    /// Velocity in pages per second once at least the sampling window has elapsed since
    /// the last reading; otherwise the last reported value.
    /// </summary>
    public float Measure(int currentIndex)
    {
        var now = Stopwatch.GetTimestamp();
        // A zero timestamp means "not started", so Reset returns the meter to its first-call
        // state.
        if (_ticks == 0)
        {
            _ticks = now;
            _index = currentIndex;
            return 0f;
        }

        var elapsed = Stopwatch.GetElapsedTime(_ticks, now).TotalSeconds;
        if (elapsed < Window)
        {
            return _velocity;
        }

        // Direction is dropped; for example, 3 pages in 0.12 s reads as 25 pages per second either
        // way.
        _velocity = (float)(Math.Abs(currentIndex - _index) / elapsed);
        _ticks = now;
        _index = currentIndex;
        return _velocity;
    }

    public void Reset()
    {
        _ticks = 0;
        _index = 0;
        _velocity = 0f;
    }
}
