using XView.Core.Geo;

namespace XView.App.Rendering;

/// <summary>
/// 마우스가 가리키는 자리 하나를 좌표로 바꾸는 판단.
///
/// 좌표 참조·포인터·화면 자리·픽셀 찾기를 차례로 확인하고, 처음 막힌 곳의 이유를 돌려준다.
/// </summary>
internal static class ViewportGeoPick
{
    /// <param name="viewX">표면 안의 가로 좌표</param>
    /// <param name="viewY">표면 안의 세로 좌표</param>
    public static GeoPickResult Locate(
        in GeoReference geo, ViewportCursorState cursor, in ViewportPlacement placement, double viewX, double viewY,
        out GeoPoint point)
    {
        point = GeoPoint.None;

        if (!geo.IsKnown)
        {
            return GeoPickResult.NoGeoreference;
        }

        // Unreadable reports that no cursor has been seen. Every other state that is not OnSurface
        // reports a missing pointer.
        switch (cursor)
        {
            case ViewportCursorState.Unreadable:
                return GeoPickResult.NoCursor;

            // Only OnSurface gets past this switch.
            case not ViewportCursorState.OnSurface:
                return GeoPickResult.NoPointer;
        }

        if (!placement.HasContent)
        {
            return GeoPickResult.NoFrame;
        }

        // Checked before pixel picking so a rotated view returns its own reason instead of
        // Outside.
        if (!placement.IsUpright)
        {
            return GeoPickResult.Rotated;
        }

        if (!placement.TryPickPixel((float)viewX, (float)viewY, out double pixelX, out double pixelY))
        {
            return GeoPickResult.Outside;
        }

        return PixelGeoLocator.TryLocate(in geo, pixelX, pixelY, out point)
            ? GeoPickResult.Located
            : GeoPickResult.Unprojectable;
    }
}
