/*
 * Maps a quarter turn to the length, origin and angle of a thin progress strip that runs along the
 * rotated page's edge.
 */
using XView.Render.Viewport;

namespace XView.App.Overlays;

/// <summary>회전된 페이지의 실제 emit 방향을 따라 배치되는 얇은 진행 띠 좌표와 회전각이다.</summary>
internal readonly record struct RotatedEdgeProgressPlacement(double Length, double Left, double Top, double Angle)
{
    /// <summary>
    /// Unrecognized turns fall back to an unrotated strip along the top edge at the origin.
    /// </summary>
    public static RotatedEdgeProgressPlacement Resolve(double width, double height, QuarterTurn turn) => turn switch
    {
        QuarterTurn.Clockwise90 => new RotatedEdgeProgressPlacement(height, width, 0, 90),
        QuarterTurn.Half180 => new RotatedEdgeProgressPlacement(width, width, height, 180),
        QuarterTurn.Clockwise270 => new RotatedEdgeProgressPlacement(height, 0, height, 270),
        _ => new RotatedEdgeProgressPlacement(width, 0, 0, 0),
    };
}
