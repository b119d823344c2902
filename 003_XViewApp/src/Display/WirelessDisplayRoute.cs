namespace XView.App.Display;

/// <summary>
/// Which screens serve a "transmit to a monitor/TV" action, in the order they are tried,
/// and the addresses they open by.
/// </summary>
internal static class WirelessDisplayRoute
{
    /// <summary>The "connect to a device" discovery pane, tried first.</summary>
    internal const string CastPaneUri = "ms-settings-connectabledevices:devicediscovery";

    /// <summary>The Settings display page, the fallback when the cast pane does not open.</summary>
    internal const string DisplaySettingsUri = "ms-settings:display";

    /// <summary>The ordered attempts.</summary>
    internal static IReadOnlyList<WirelessDisplaySurface> Attempts => AttemptList;

    /// <summary>
    /// Array order is the order the surfaces are tried: the cast pane first, then the display page
    /// as the fallback.
    /// </summary>
    private static readonly WirelessDisplaySurface[] AttemptList = new[]
    {
        WirelessDisplaySurface.CastPane,
        WirelessDisplaySurface.DisplaySettings,
    };

    /// <summary>Which address a surface corresponds to.</summary>
    internal static System.Uri UriFor(WirelessDisplaySurface surface)
    {
        // Any surface not listed here has no address and throws, so a new enum member needs an arm
        // added here before it can go in AttemptList.
        return surface switch
        {
            WirelessDisplaySurface.CastPane => new System.Uri(CastPaneUri),
            WirelessDisplaySurface.DisplaySettings => new System.Uri(DisplaySettingsUri),
            _ => throw new System.ArgumentOutOfRangeException(nameof(surface), surface, "주소가 없는 화면이다."),
        };
    }
}
