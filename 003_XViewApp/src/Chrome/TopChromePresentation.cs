namespace XView.App.Chrome;

// Outside full screen, or while active, the top bar is fully shown. In full
// screen an inactive unpinned bar hides behind the reveal strip; a pinned one
// stays visible but translucent.
internal readonly record struct TopChromePresentation(
    bool IsVisible,
    double Opacity,
    bool ShowRevealStrip)
{
    public static TopChromePresentation Resolve(
        bool fullScreen,
        bool pinned,
        bool active)
    {
        // Activity overrides pinning, so a bar in use is always fully opaque.
        if (!fullScreen || active)
        {
            return new TopChromePresentation(true, 1d, false);
        }

        if (!pinned)
        {
            // Only the hidden state shows the reveal strip, so the pointer can bring the bar back.
            return new TopChromePresentation(false, 0d, true);
        }

        // Pinned and inactive: the bar stays hit-testable at 45% opacity.
        return new TopChromePresentation(true, 0.45d, false);
    }
}
