namespace XView.App.Settings;

/// <summary>창이나 작업 영역의 물리 픽셀 사각형.</summary>
public readonly record struct PixelRect(int X, int Y, int Width, int Height)
{
    /// <summary>A zero or negative side leaves nothing to place or measure.</summary>
    public bool IsEmpty => Width <= 0 || Height <= 0;

    public long Area => IsEmpty ? 0 : (long)Width * Height;

    public long IntersectionAreaWith(in PixelRect other)
    {
        long width = (long)Math.Min(X + Width, other.X + other.Width) - Math.Max(X, other.X);
        long height = (long)Math.Min(Y + Height, other.Y + other.Height) - Math.Max(Y, other.Y);
        return IsEmpty || other.IsEmpty || width <= 0 || height <= 0 ? 0 : width * height;
    }

    /// <summary>The same size, centred in <paramref name="area"/>.</summary>
    public PixelRect CenterIn(in PixelRect area) =>
        this with { X = area.X + ((area.Width - Width) / 2), Y = area.Y + ((area.Height - Height) / 2) };

    /// <summary>
    /// The same size, shifted the least distance that puts it inside <paramref name="area"/>; a
    /// rectangle larger than the area keeps its top-left corner on the area's.
    /// </summary>
    public PixelRect MoveInside(in PixelRect area) => this with
    {
        X = Math.Max(area.X, Math.Min(X, area.X + area.Width - Width)),
        Y = Math.Max(area.Y, Math.Min(Y, area.Y + area.Height - Height)),
    };
}
