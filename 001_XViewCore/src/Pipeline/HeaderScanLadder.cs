namespace XView.Core.Pipeline;

/// <summary>
/// The encoded-header scan window of the page pipeline: a bounded probe first, the
/// full window once the probe has missed too often.
/// </summary>
/// <remarks>
/// <para>
/// The common case stays bounded: most pages read the small probe window. A request
/// whose header is not found within the probe reports a miss; a found header reports
/// a hit and resets the consecutive-miss count.
/// </para>
/// <para>
/// The ladder is advisory, process-lifetime state. Once <see cref="MissLimit"/>
/// consecutive probed headers have missed, the probe retires for good and every later
/// request is offered the full window. A few misses spread over an otherwise-hitting
/// corpus stay on the probe, because each hit resets the count.
/// </para>
/// </remarks>
internal sealed class HeaderScanLadder
{
    /// <summary>The exhaustion budget — see the class remarks.</summary>
    internal const int MissLimit = 4;

    private readonly int _probeBytes;
    private readonly int _fullBytes;
    /// <summary>
    /// Reset by any hit, so only an unbroken run of misses counts toward MissLimit.
    /// </summary>
    private int _consecutiveMisses;
    /// <summary>
    /// Once set to 1 it is never cleared, so the probe stays retired for the object's lifetime.
    /// </summary>
    private int _probeRetired;

    internal HeaderScanLadder(int probeBytes, int fullBytes)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(fullBytes);
        _fullBytes = fullBytes;
        // A probe that is not positive or not smaller than the full window collapses to the full
        // window, so the probe is never live.
        _probeBytes = probeBytes > 0 && probeBytes < fullBytes ? probeBytes : fullBytes;
    }

    /// <summary>The shard header's own encoded-length cap: the full window, always.</summary>
    internal int FullBytes => _fullBytes;

    /// <summary>
    /// Whether the probe window is still live — advisory statistical state,
    /// not an authoritative limit (see the class remarks). Always <c>false</c> when the
    /// probe window already is the full window.
    /// </summary>
    internal bool ProbeIsLive =>
        _probeBytes < _fullBytes && Volatile.Read(ref _probeRetired) == 0;

    /// <summary>
    /// The encoded-header window a new <c>GetProperties</c> call on this page's source
    /// should be capped at: the probe while the ladder is live, the full window once
    /// the probe has retired (see the class remarks).
    /// </summary>
    internal int NextBytes() => ProbeIsLive ? _probeBytes : _fullBytes;

    /// <summary>
    /// Records that a request found its encoded-derived geometry, whether through the
    /// probe window or the full window, and clears the consecutive-miss count.
    /// </summary>
    internal void OnProbeHit() => Volatile.Write(ref _consecutiveMisses, 0);

    /// <summary>
    /// Records that a request found no encoded-derived geometry; the probe retires
    /// once <see cref="MissLimit"/> misses have occurred in a row.
    /// </summary>
    internal void OnProbeMissed()
    {
        // Increment and check are not one atomic step with a racing hit reset, so retirement can
        // trail or lead slightly; the state is advisory.
        if (Interlocked.Increment(ref _consecutiveMisses) >= MissLimit)
            Volatile.Write(ref _probeRetired, 1);
    }
}
