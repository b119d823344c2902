namespace XView.App.Settings;

/// <summary>How the window is presented when shown.</summary>
public enum WindowShowState
{
    Normal,

    Maximized,

    /// <summary>
    /// The full-screen presentation (<c>AppWindowPresenterKind.FullScreen</c>).
    /// </summary>
    FullScreen,

    /// <summary>
    /// Minimized is one of the states a placement can record.
    /// </summary>
    Minimized
}
