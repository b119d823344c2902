namespace XView.App.Chrome;

/// <summary>
/// The window cycles: compact → maximized → full screen →
/// compact. Title-bar double-click therefore exits full screen too, and each
/// cycle ends in the same compact presentation.
/// </summary>
internal enum WindowModeStep
{
    /// <summary>From the compact window: make it fill the monitor's work area.</summary>
    Maximize,

    /// <summary>From maximized: cover the whole monitor (the AppWindow FullScreen presenter).</summary>
    FullScreen,

    /// <summary>From full screen: back to the compact presentation.</summary>
    Restore
}

/// <summary>
/// Mode order: compact goes to maximized, maximized to full screen, full screen back to compact.
/// </summary>
internal static class WindowModeCycle
{
    /// <summary>
    /// The step the next <c>CycleWindowMode</c> takes. Full screen is a
    /// presentation of its own rather than a flag: a window maximized from full
    /// screen still has its maximized state set underneath, so a plain
    /// two-state toggle cannot tell "maximized" from "full screen" apart and
    /// would flip to the wrong mode. The presenter kind decides it instead.
    /// </summary>
    public static WindowModeStep Next(bool isFullScreen, bool isMaximized)
    {
        // Full screen is checked first because a window that was maximized before full screen can
        // report both flags.
        if (isFullScreen)
        {
            return WindowModeStep.Restore;
        }
        return isMaximized ? WindowModeStep.FullScreen : WindowModeStep.Maximize;
    }
}
