namespace XView.App.Chrome;

/// <summary>
/// Where the viewer's toolbar sits relative to the title bar. In full screen the title bar leaves
/// the layout and floats over the top of the viewer, so the toolbar is placed over the caption
/// strip and below it; windowed, the title bar has its own row and the toolbar starts at the top.
/// </summary>
internal static class ChromePlacement
{
    public static bool OverCaption(bool fullScreen) => fullScreen;
}
