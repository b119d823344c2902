using System;

namespace XView.Render.Caching;

/// <summary>
/// A point on the quality ladder, named by the pixel width of the texture it
/// describes. Width because it orders directly, and "only upgrade, never downgrade"
/// reduces to one comparison.
/// </summary>
public readonly record struct QualityTier(int PixelWidth)
{
    /// <summary>No quality at all — what the ladder starts at, so any real request wins.</summary>
    public static QualityTier None => new(0);

    /// <summary>True when this names a real texture the ladder may upgrade from.</summary>
    public bool IsKnown => PixelWidth > 0;

    /// <summary>
    /// Negative widths collapse to None, so they never rank above a real tier.
    /// </summary>
    public static QualityTier Of(int pixelWidth) => new(Math.Max(0, pixelWidth));

    /// <summary>Whether upgrading from <paramref name="other"/> to this is an improvement.</summary>
    public bool IsFinerThan(QualityTier other) => PixelWidth > other.PixelWidth;
}
