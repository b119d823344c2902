/*
 * Seven command groups; each value follows declaration order, Navigation zero through Window six.
 */
namespace XView.App.Input;

public enum InputCommandGroup
{
    Navigation,
    File,
    ViewMode,
    Zoom,
    Rotation,
    Image,
    Window
}
