namespace XView.App.Rendering;

/// <summary>
/// Backoff for a pulled render frame while requests stay unsettled.
/// </summary>
/// <remarks>
/// <para>
/// When nothing is pending no delay is asked for. While the pending count keeps
/// dropping the delay stays at its minimum, so a book that is genuinely loading stays
/// responsive; only a stall doubles it, up to <see cref="MaxBackoffMilliseconds"/>.
/// </para>
/// </remarks>
internal sealed class FramePacer
{
    /// <summary>
    /// One frame at roughly 60 Hz is the floor; the ceiling bounds how stale a stalled load can
    /// look before the next check.
    /// </summary>
    public const int MinBackoffMilliseconds = 16;
    public const int MaxBackoffMilliseconds = 250;

    /// <summary>Current delay in milliseconds. The caller owns the schedule.</summary>
    private int _backoff = MinBackoffMilliseconds;
    /// <summary>
    /// Starts at zero, so the first pending count is never "dropping" and the first call doubles
    /// from the minimum, 16 to 32.
    /// </summary>
    private int _lastPendingCount;

    public int BackoffMilliseconds => _backoff;

    /// <summary>
    /// Resets the delay to its minimum.
    /// </summary>
    public void Restart() => _backoff = MinBackoffMilliseconds;

    /// <summary>
    /// The delay before the next frame, in milliseconds, given how many requests are
    /// still unsettled.
    /// </summary>
    /// <returns>0 once nothing is pending, otherwise the interval to wait.</returns>
    public int NextBackoff(int pendingCount)
    {
        // A negative count is treated as settled, and the stall memory is cleared so the next load
        // starts fresh.
        if (pendingCount <= 0)
        {
            _backoff = MinBackoffMilliseconds;
            _lastPendingCount = 0;
            return 0;
        }

        // Progress resets cadence so a book that is genuinely loading stays responsive;
        // only a stall grows it.
        _backoff = pendingCount < _lastPendingCount
            ? MinBackoffMilliseconds
            : Math.Min(_backoff * 2, MaxBackoffMilliseconds);

        // Remembered so the next call can tell progress from a stall; an equal count counts as a
        // stall and doubles.
        _lastPendingCount = pendingCount;
        return _backoff;
    }
}
