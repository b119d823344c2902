namespace XView.App.Input;

/// <summary>
/// Which subsystem must handle the command for it to have any effect. The render view
/// cannot open a picker, and the window shell cannot reload pages — so the shell
/// forwards Render commands to the view pane after its own modal state is clear.
/// </summary>
public enum InputCommandTarget
{
    /// <summary>Page loading, navigation, view mode, fit, zoom and rotation.</summary>
    Render,

    /// <summary>Pickers, file operations, image copy/upscale, window and status UI.</summary>
    Shell
}
