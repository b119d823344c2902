/*
 * Ways the page size is fitted to the view.
 */
namespace XView.Render.Viewport;

public enum FitMode
{
    FitWidth,
    FitHeight,
    FitScreen,
    Original,
    Free,
    FillWindow,
}
