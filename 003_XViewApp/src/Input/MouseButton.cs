namespace XView.App.Input;

public enum MouseButton
{
    /// <summary>
    /// Back and Forward are the side buttons. None means no button.
    /// </summary>
    None,
    Left,
    Middle,
    Right,

    /// <summary>The extra (back) side button. In a browser this is "back page".</summary>
    Back,

    /// <summary>The extra (forward) side button. In a browser this is "forward page".</summary>
    Forward
}
