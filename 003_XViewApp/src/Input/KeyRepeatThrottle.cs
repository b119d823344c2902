using System.Diagnostics;

namespace XView.App.Input;

/// <summary>
/// Paces a held page key. A repeat is let through only once the page the last step asked for has
/// been on screen for the minimum visible duration, so holding a key shows every page instead of
/// skipping through pages that never painted.
/// </summary>
internal sealed class KeyRepeatThrottle
{
    /// <summary>
    /// A step that paints nothing new (the last page, a scroll inside one page) never reports a
    /// render; after this long it stops holding the key back.
    /// </summary>
    internal static readonly TimeSpan RenderWait = TimeSpan.FromMilliseconds(250);

    private readonly Func<long> _clock;
    private TimeSpan _minimumVisible;
    private bool _pending;
    private long _steppedAt;
    private long _renderedAt;

    public KeyRepeatThrottle() : this(Stopwatch.GetTimestamp)
    {
    }

    internal KeyRepeatThrottle(Func<long> clock)
    {
        _clock = clock;
        _renderedAt = clock();
    }

    public void SetMinimumVisibleDuration(TimeSpan duration) =>
        _minimumVisible = duration > TimeSpan.Zero ? duration : TimeSpan.Zero;

    /// <summary>The page a step asked for is on screen.</summary>
    public void NotifyRendered()
    {
        _pending = false;
        _renderedAt = _clock();
    }

    /// <summary>
    /// Whether this key-down may step. A fresh press always may; a held repeat waits for the last
    /// step's page to paint and stay up long enough.
    /// </summary>
    public bool TryAccept(bool isRepeat)
    {
        long now = _clock();
        if (isRepeat)
        {
            if (_pending && Elapsed(_steppedAt, now) < RenderWait)
                return false;
            if (!_pending && Elapsed(_renderedAt, now) < _minimumVisible)
                return false;
        }

        _pending = true;
        _steppedAt = now;
        return true;
    }

    private static TimeSpan Elapsed(long from, long to) =>
        TimeSpan.FromSeconds((to - from) / (double)Stopwatch.Frequency);
}
