/*
 * Immutable float rectangle kept as origin plus size, from which edges, centre, an emptiness test,
 * construction from edges and an invariant-culture text form are derived.
 */
using System.Globalization;
using System.Runtime.InteropServices;

namespace XView.Render.Backend;

[StructLayout(LayoutKind.Sequential)]
public readonly record struct RectF(float X, float Y, float Width, float Height)
{
    public static RectF Empty => default;

    public float Right => X + Width;

    public float Bottom => Y + Height;

    public float CenterX => X + Width * 0.5f;

    public float CenterY => Y + Height * 0.5f;

    public bool IsEmpty => Width <= 0 || Height <= 0;

    public static RectF FromBounds(float left, float top, float right, float bottom) =>
        new(left, top, right - left, bottom - top);

    /// <summary>
    /// Strict overlap with a vertical span: Y 10, height 20 (bottom 30) overlaps 25..40 but not
    /// 30..40, since shared edges don't count.
    /// </summary>
    public bool IntersectsVertically(float top, float bottom) => Y < bottom && Bottom > top;

    public override string ToString() =>
        string.Create(CultureInfo.InvariantCulture, $"({X},{Y} {Width}x{Height})");
}
