namespace XView.App.Chrome;

/// <summary>
/// Close request state shared by all WinUI close entry points. Async window
/// flushes speak in terms of "close again" by invoking Close rather than
/// general Closing cancellation when a secondary presentation is involved;
/// this gate distinguishes a repeated close after shutdown from a new request.
/// </summary>
internal sealed class WindowCloseGate
{
    /// <summary>
    /// Once set, both flags stay true; nothing here resets them.
    /// </summary>
    private bool _shutdownStarted;
    private bool _shutdownCompleted;

    public bool CanCloseNow => _shutdownCompleted;

    /// <summary>
    /// Only the first call returns true, so the shutdown flush starts once even when several close
    /// paths fire.
    /// </summary>
    public bool TryStartShutdown()
    {
        if (_shutdownStarted)
        {
            return false;
        }

        _shutdownStarted = true;
        return true;
    }

    public void AllowRepeatedClose()
    {
        // Does nothing until shutdown has started, so a stray call cannot let an unstarted close
        // through.
        if (_shutdownStarted)
        {
            _shutdownCompleted = true;
        }
    }

    public void CompleteShutdown() => _shutdownCompleted = true;
}
