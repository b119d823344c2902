/*
 * Turns an EXIF orientation into a transform that draws the stored image upright inside a
 * destination box. It also maps a display-space normalized rectangle back to the matching region
 * of the stored texture.
 */
using System.Numerics;
using XView.Abstractions;

namespace XView.Render.Backend.Win2D;

/// <summary>
/// Maps EXIF orientation to a device transform and to texture-space source rectangles.
/// </summary>
internal static class Win2DOrientation
{
    public static Matrix3x2 ToTransform(
        ImageOrientation orientation,
        float boxWidth,
        float boxHeight,
        float destinationX,
        float destinationY)
    {
        // Row-vector matrices: Rotate90 sends (x, y) to (boxHeight − y, x), so the image's
        // top-left corner lands at the box's top-right.
        var transform = orientation switch
        {
            ImageOrientation.FlipHorizontal => new Matrix3x2(-1, 0, 0, 1, boxWidth, 0),
            ImageOrientation.Rotate180 => new Matrix3x2(-1, 0, 0, -1, boxWidth, boxHeight),
            ImageOrientation.FlipVertical => new Matrix3x2(1, 0, 0, -1, 0, boxHeight),
            ImageOrientation.Transpose => new Matrix3x2(0, 1, 1, 0, 0, 0),
            ImageOrientation.Rotate90 => new Matrix3x2(0, 1, -1, 0, boxHeight, 0),
            ImageOrientation.Transverse => new Matrix3x2(0, -1, -1, 0, boxHeight, boxWidth),
            ImageOrientation.Rotate270 => new Matrix3x2(0, -1, 1, 0, 0, boxWidth),
            _ => Matrix3x2.Identity,
        };
        // Translation is added after the orientation so the flip or rotation happens about the box
        // origin before moving to the destination.
        transform.M31 += destinationX;
        transform.M32 += destinationY;
        return transform;
    }

    /// <summary>
    /// Undoes each orientation on normalized edges given as left, top, right, bottom. For
    /// FlipHorizontal, a display span of 0.1..0.3 reads texture 0.7..0.9, and unknown orientations
    /// pass the rectangle through unchanged.
    /// </summary>
    public static NormalizedRect ToTextureSpace(in NormalizedRect source, ImageOrientation orientation) =>
        orientation switch
        {
            ImageOrientation.FlipHorizontal => new NormalizedRect(1 - source.Right, source.Top, 1 - source.Left, source.Bottom),
            ImageOrientation.Rotate180 => new NormalizedRect(1 - source.Right, 1 - source.Bottom, 1 - source.Left, 1 - source.Top),
            ImageOrientation.FlipVertical => new NormalizedRect(source.Left, 1 - source.Bottom, source.Right, 1 - source.Top),
            ImageOrientation.Transpose => new NormalizedRect(source.Top, source.Left, source.Bottom, source.Right),
            ImageOrientation.Rotate90 => new NormalizedRect(source.Top, 1 - source.Right, source.Bottom, 1 - source.Left),
            ImageOrientation.Transverse => new NormalizedRect(1 - source.Bottom, 1 - source.Right, 1 - source.Top, 1 - source.Left),
            ImageOrientation.Rotate270 => new NormalizedRect(1 - source.Bottom, source.Left, 1 - source.Top, source.Right),
            _ => source,
        };
}
