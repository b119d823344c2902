/*
 * Draws a tiled texture into a destination rectangle. The normalized source rectangle is mapped
 * into texture pixels through the orientation, the session transform is set to place and turn an
 * upright box at the destination, and each tile overlapping the source region is drawn into its
 * share of that box, optionally through the filter chain and then brightness. The earlier
 * transform is restored even if drawing throws.
 */
using System.Numerics;
using Microsoft.Graphics.Canvas;
using Windows.Foundation;
using XView.Abstractions;

namespace XView.Render.Backend.Win2D;

internal static class Win2DTileDrawer
{
    /// <summary>
    /// Under the default quality, a horizontal display scale below this, i.e. shrinking by more
    /// than 15%, switches from Linear to HighQualityCubic.
    /// </summary>
    private const float HighQualityBelowScale = 0.85f;

    /// <summary>
    /// 밝기는 필터 뒤에 건다.
    /// </summary>
    public static void Draw(
        CanvasDrawingSession session,
        Win2DTexture texture,
        in RectF destination,
        in NormalizedRect source,
        in DrawOptions options,
        Win2DFilterChain filters = null,
        Win2DBrightnessFilter brightness = null)
    {
        if (destination.IsEmpty || texture.IsLost || texture.PixelWidth <= 0 || texture.PixelHeight <= 0)
        {
            return;
        }

        // With swapped axes tiles are laid out in an upright box whose width is the destination
        // height, and the transform turns it; a 300 × 500 destination gives a 500 × 300 box.
        float boxWidth = options.SwapsAxes ? destination.Height : destination.Width;
        float boxHeight = options.SwapsAxes ? destination.Width : destination.Height;

        var sub = Win2DOrientation.ToTextureSpace(source, options.Orientation);
        // Edges are clamped to 0..1 before scaling, so a source reaching past the texture is cut
        // at its edge; Left −0.1 on a 2000-pixel-wide texture starts at 0.
        float texStartX = Math.Clamp(sub.Left, 0f, 1f) * texture.PixelWidth;
        float texStartY = Math.Clamp(sub.Top, 0f, 1f) * texture.PixelHeight;
        float texEndX = Math.Clamp(sub.Right, 0f, 1f) * texture.PixelWidth;
        float texEndY = Math.Clamp(sub.Bottom, 0f, 1f) * texture.PixelHeight;

        // An empty or inverted source region draws nothing.
        if (texEndX - texStartX <= 0f || texEndY - texStartY <= 0f)
        {
            return;
        }

        // Only the horizontal scale picks interpolation: a 500-wide box over 1000 texture pixels
        // gives 0.5, so the default becomes HighQualityCubic.
        float displayScaleX = boxWidth / (texEndX - texStartX);
        var interpolation = Resolve(options.Interpolation, displayScaleX);
        float opacity = Math.Clamp(options.Opacity, 0f, 1f);

        var previous = session.Transform;
        session.Transform = Win2DOrientation.ToTransform(options.Orientation, boxWidth, boxHeight, destination.X, destination.Y);
        try
        {
            DrawTiles(session, texture, texStartX, texStartY, texEndX, texEndY, boxWidth, boxHeight, opacity, interpolation, filters, brightness);
        }
        finally
        {
            session.Transform = previous;
        }
    }

    private static void DrawTiles(
        CanvasDrawingSession session,
        Win2DTexture texture,
        float left,
        float top,
        float right,
        float bottom,
        float boxWidth,
        float boxHeight,
        float opacity,
        CanvasImageInterpolation interpolation,
        Win2DFilterChain filters,
        Win2DBrightnessFilter brightness)
    {
        float panelWidth = right - left;
        float panelHeight = bottom - top;
        var tiles = texture.Tiles;
        var rects = texture.Rects;

        for (int index = 0; index < tiles.Length; index++)
        {
            var rect = rects[index];

            // Intersects the tile with the source region, both in full-texture pixels; tiles
            // outside the region are skipped.
            float tileLeft = MathF.Max(left, rect.X);
            float tileTop = MathF.Max(top, rect.Y);
            float tileRight = MathF.Min(right, rect.X + rect.Width);
            float tileBottom = MathF.Min(bottom, rect.Y + rect.Height);
            if (tileRight - tileLeft <= 0f || tileBottom - tileTop <= 0f)
            {
                continue;
            }

            // Example: region x 0..2000 in a 1000-wide box, tile at X 1024 width 1024 gives
            // overlap 1024..2000, drawn at x 512 with width 488, from x 0 inside the tile with
            // width 976.
            var destination = new Rect(
                (tileLeft - left) / panelWidth * boxWidth,
                (tileTop - top) / panelHeight * boxHeight,
                (tileRight - tileLeft) / panelWidth * boxWidth,
                (tileBottom - tileTop) / panelHeight * boxHeight);

            var tileSource = new Rect(
                tileLeft - rect.X,
                tileTop - rect.Y,
                tileRight - tileLeft,
                tileBottom - tileTop);

            // Without effects the bitmap is drawn directly, avoiding the effect graph.
            if (filters is null && brightness is null)
            {
                session.DrawImage((ICanvasImage)tiles[index], destination, tileSource, opacity, interpolation);
                continue;
            }

            // Brightness wraps the filtered image, or the raw tile when there is no filter chain.
            ICanvasImage image = filters is null ? tiles[index] : filters.Prepare(tiles[index]);
            if (brightness is not null)
            {
                image = brightness.Prepare(image);
            }
            session.DrawImage(image, destination, tileSource, opacity, interpolation);
        }
    }

    /// <summary>
    /// Explicit qualities map one to one; Linear and any other value choose by scale.
    /// </summary>
    private static CanvasImageInterpolation Resolve(InterpolationQuality quality, float scale) => quality switch
    {
        InterpolationQuality.NearestNeighbor => CanvasImageInterpolation.NearestNeighbor,
        InterpolationQuality.Cubic => CanvasImageInterpolation.Cubic,
        InterpolationQuality.HighQualityCubic => CanvasImageInterpolation.HighQualityCubic,
        _ => scale < HighQualityBelowScale
            ? CanvasImageInterpolation.HighQualityCubic
            : CanvasImageInterpolation.Linear,
    };
}
