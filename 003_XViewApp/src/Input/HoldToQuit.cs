namespace XView.App.Input;

public static class HoldToQuit
{
    // Long enough that nobody stumbles on it, short enough that the user is not
    // left waiting.
    public static readonly TimeSpan QuitAfter = TimeSpan.FromSeconds(3);

    /// <summary>
    /// With the default three seconds, this is about 120 polls before a quit.
    /// </summary>
    public static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(25);

    public static HoldToQuitStep Decide(
        TimeSpan held,
        bool isKeyStillDown,
        bool isWindowStillMinimized,
        TimeSpan required)
    {
        // Any reason to stop means "the user did something else", and staying
        // alive lets them do it — never the reverse.
        if (!isKeyStillDown || !isWindowStillMinimized) return HoldToQuitStep.Cancel;
        // Cancellation is tested first, so a key released exactly at the limit cancels instead of
        // quitting.
        return held >= required ? HoldToQuitStep.Quit : HoldToQuitStep.KeepWatching;
    }
}
