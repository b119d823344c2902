using Microsoft.UI.Xaml;

namespace XView.App.Input;

// What turns "hold Esc while minimized" into an actual quit: the key and the
// window state are polled until the hold is long enough or is given up.
internal sealed class EscapeHoldWatch
{
    /// <summary>
    /// Both probes are read on every tick rather than cached, so a key release or a restore is
    /// noticed within one poll interval.
    /// </summary>
    private readonly Func<bool> _isKeyStillDown;
    private readonly Func<bool> _isWindowStillMinimized;
    private readonly Action _quit;
    private readonly DispatcherTimer _timer = new();
    private long _startedTicks;
    private bool _sawMinimized;

    internal EscapeHoldWatch(
        Func<bool> isKeyStillDown,
        Func<bool> isWindowStillMinimized,
        Action quit)
        : this(isKeyStillDown, isWindowStillMinimized, quit, HoldToQuit.QuitAfter, HoldToQuit.PollInterval)
    {
    }

    internal EscapeHoldWatch(
        Func<bool> isKeyStillDown,
        Func<bool> isWindowStillMinimized,
        Action quit,
        TimeSpan required,
        TimeSpan pollInterval)
    {
        ArgumentNullException.ThrowIfNull(isKeyStillDown);
        ArgumentNullException.ThrowIfNull(isWindowStillMinimized);
        ArgumentNullException.ThrowIfNull(quit);
        _isKeyStillDown = isKeyStillDown;
        _isWindowStillMinimized = isWindowStillMinimized;
        _quit = quit;
        _required = required;
        _timer.Interval = pollInterval;
        _timer.Tick += OnTick;
    }

    private readonly TimeSpan _required;

    /// <summary>
    /// Stop then Start restarts the tick schedule, so a repeated press does not keep the previous
    /// press's pending tick.
    /// </summary>
    internal void Begin()
    {
        // Restart on a fresh press.
        _startedTicks = System.Diagnostics.Stopwatch.GetTimestamp();
        // The minimized flag is cleared with the start time; otherwise a restore seen during an
        // earlier hold would cancel this one at once.
        _sawMinimized = false;
        _timer.Stop();
        _timer.Start();
    }

    /// <summary>
    /// Leaves the start time as it is, so only Begin can start a new hold.
    /// </summary>
    internal void Cancel() => _timer.Stop();

    private void OnTick(object? sender, object e)
    {
        var minimized = _isWindowStillMinimized();
        // A hold that begins before the window is minimized still counts: until minimized has been
        // seen once, restored stays false.
        _sawMinimized |= minimized;
        // Minimized at some point and since restored: the user is back at the
        // window, so the hold no longer counts toward quitting.
        var restored = _sawMinimized && !minimized;

        var step = HoldToQuit.Decide(
            System.Diagnostics.Stopwatch.GetElapsedTime(_startedTicks),
            _isKeyStillDown(),
            !restored,
            _required);
        if (step == HoldToQuitStep.KeepWatching) return;

        // Stopped before quitting, so no further tick can reach the quit callback twice.
        _timer.Stop();
        if (step == HoldToQuitStep.Quit) _quit();
    }
}
