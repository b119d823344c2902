namespace XView.App.Input;

/// <summary>
/// Which wheel behaviour the shown content gets: a huge raster or a TIFF scrolls within the image,
/// anything else turns pages.
/// </summary>
public static class WheelTargetRule
{
    public static WheelTarget For(bool isRaster, string? path) =>
        isRaster || (path is not null && TiffPath.Is(path)) ? WheelTarget.HugeImage : WheelTarget.Pages;
}
