namespace XView.App.Input;

/// <summary>
/// One action per Escape press. The members are listed from the innermost overlay outward, ending
/// in minimize.
/// </summary>
public enum EscapeStep
{
    /// <summary>Nothing is open or entered, so Escape has nothing to do.</summary>
    None,

    /// <summary>The shortcut help overlay is showing.</summary>
    CloseShortcutHelp,

    /// <summary>The image-quality panel is showing.</summary>
    CloseImageQualityPanel,

    /// <summary>The drop-comparison view is showing.</summary>
    CloseDropComparison,

    /// <summary>The window is in a full-screen presentation.</summary>
    ExitFullScreen,

    /// <summary>Nothing presented full-screen, so Escape minimizes the window.</summary>
    MinimizeWindow
}
