using System.Numerics;
using Microsoft.Graphics.Canvas;
using Windows.UI;
using XView.Render.Frames;

namespace XView.Render.Backend.Win2D;

/// <summary>
/// Draws placeholder states directly in a Win2D drawing session; visible placeholders get a
/// failure fill and a cross mark, others a plain waiting fill.
/// </summary>
internal static class Win2DPlaceholderPainter
{
    internal static readonly Color Waiting = Color.FromArgb(255, 18, 18, 20);
    private static readonly Color Failure = Color.FromArgb(255, 120, 48, 48);
    private static readonly Color Edge = Color.FromArgb(255, 90, 90, 100);

    /// <summary>Draws a placeholder into the destination rectangle.</summary>
    public static void Paint(CanvasDrawingSession session, in RectF destination, PlaceholderKind kind)
    {
        // Nothing is drawn for no placeholder or an empty destination.
        if (kind == PlaceholderKind.None || destination.IsEmpty)
            return;

        var rect = new Windows.Foundation.Rect(destination.X, destination.Y, destination.Width, destination.Height);
        // Visible placeholders mean failure: red fill plus a cross; others get the dark waiting
        // fill.
        if (PlaceholderVisibility.IsVisible(kind))
        {
            session.FillRectangle(rect, Failure);
            PaintCross(session, destination);
        }
        else
        {
            session.FillRectangle(rect, Waiting);
        }
    }

    private static void PaintCross(CanvasDrawingSession session, in RectF destination)
    {
        // Each arm is 12% of the shorter side, e.g. a 200x100 area gives a 24 by 24 cross centered
        // in the rectangle.
        var size = MathF.Min(destination.Width, destination.Height) * 0.12f;
        session.DrawLine(destination.CenterX - size, destination.CenterY - size, destination.CenterX + size, destination.CenterY + size, Edge, 2f);
        session.DrawLine(destination.CenterX + size, destination.CenterY - size, destination.CenterX - size, destination.CenterY + size, Edge, 2f);
    }
}
