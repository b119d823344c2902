/*
 * Divides a client pixel position by the rasterization scale and subtracts the surface origin to
 * get a surface-relative point. It reports unreadable input, off-surface or on-surface, and the
 * outputs stay zero unless the point is on the surface.
 */
namespace XView.App.Rendering;

/// <summary>
/// 창의 클라이언트 픽셀 좌표를 그리기 표면 안의 자리로 바꾼다.
/// </summary>
internal static class ViewportCursorPick
{
    public static ViewportCursorState Locate(
        double clientPixelX, double clientPixelY,
        double rasterizationScale,
        double surfaceLeft, double surfaceTop, double surfaceWidth, double surfaceHeight,
        out double viewX, out double viewY)
    {
        viewX = 0;
        viewY = 0;

        if (!double.IsFinite(clientPixelX) || !double.IsFinite(clientPixelY)
            || !double.IsFinite(surfaceLeft) || !double.IsFinite(surfaceTop)
            || !IsPositive(rasterizationScale) || !IsPositive(surfaceWidth) || !IsPositive(surfaceHeight))
        {
            return ViewportCursorState.Unreadable;
        }

        // For example, client pixel 300 at scale 1.5 gives 200, and a surface left of 50 makes dx
        // 150.
        double dx = clientPixelX / rasterizationScale - surfaceLeft;
        double dy = clientPixelY / rasterizationScale - surfaceTop;

        // The right and bottom edges are exclusive, so dx equal to the width counts as off the
        // surface.
        if (dx < 0 || dy < 0 || dx >= surfaceWidth || dy >= surfaceHeight)
        {
            return ViewportCursorState.OffSurface;
        }

        viewX = dx;
        viewY = dy;
        return ViewportCursorState.OnSurface;
    }

    private static bool IsPositive(double value) => double.IsFinite(value) && value > 0;
}
