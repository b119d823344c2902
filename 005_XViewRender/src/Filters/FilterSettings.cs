using System;
using System.Runtime.InteropServices;

namespace XView.Render.Filters;

/// <summary>
/// How far the reader is willing to go for sharpness, and the one point where that
/// decision is read.
/// </summary>
public readonly record struct FilterSettings(
    ImageFilterLevel Level,
    float MaxSourceMegapixels,
    float SoftenAmount,
    float SharpenAmount)
{
    /// <summary>
    /// The threshold a fresh setting gets.
    /// </summary>
    public const float DefaultMaxSourceMegapixels = 2f;


    /// <summary>The default amount for both effects.</summary>
    public const float DefaultAmount = 1.2f;

    /// <summary>
    /// The largest sharpen amount applied.
    /// </summary>
    public const float MaxSharpenAmount = 10f;

    /// <summary>
    /// The largest soften amount applied.
    /// </summary>
    public const float MaxSoftenAmount = 3.75f;

    /// <summary>Off, which is what a Settings that was never written means.</summary>
    public static FilterSettings Off => new(ImageFilterLevel.None, DefaultMaxSourceMegapixels, DefaultAmount, DefaultAmount);

    /// <summary>True when the level does nothing at any size.</summary>
    public bool IsOff => Level switch
    {
        ImageFilterLevel.Soften => ClampedSoftenAmount <= 0f,
        ImageFilterLevel.Sharpen or ImageFilterLevel.LineArt => ClampedSharpenAmount <= 0f,
        ImageFilterLevel.SoftenSharpen => ClampedSoftenAmount <= 0f && ClampedSharpenAmount <= 0f,
        _ => true,
    };

    /// <summary>The soften amount, clamped and NaN/±Infinity-safe.</summary>
    public float ClampedSoftenAmount =>
        float.IsFinite(SoftenAmount) ? Math.Clamp(SoftenAmount, 0f, MaxSoftenAmount) : 0f;

    /// <summary>The sharpen amount, clamped and NaN/±Infinity-safe.</summary>
    public float ClampedSharpenAmount =>
        float.IsFinite(SharpenAmount) ? Math.Clamp(SharpenAmount, 0f, MaxSharpenAmount) : 0f;

    /// <summary>Settings at <paramref name="level"/> with the default threshold, at the
    /// default amount.</summary>
    public static FilterSettings Of(ImageFilterLevel level) =>
        new(level, DefaultMaxSourceMegapixels, DefaultAmount, DefaultAmount);

    /// <summary>
    /// True when both source dimensions are known, i.e. the filter may apply.
    /// <strong>Unknown is false.</strong>
    /// </summary>
    public static bool IsWithinThreshold(int sourceWidth, int sourceHeight)
    {
        // Zero or negative means the size is unknown, and unknown declines the filter rather than
        // risking it. The megapixel limit is compared in Resolve, which knows MaxSourceMegapixels.
        if (sourceWidth <= 0 || sourceHeight <= 0)
            return false;
        // Any positive size passes here; for example, a 4000 by 3000 source (12 MP) passes, and
        // Resolve then declines it against the 2 MP default.
        return true;
    }

    /// <summary>
    /// The filter this source should get: <see cref="Level"/> when enabled and within
    /// the threshold, <see cref="ImageFilterLevel.None"/> otherwise.
    /// </summary>
    public ImageFilterLevel Resolve(int sourceWidth, int sourceHeight) =>
        IsOff || !IsWithinThreshold(sourceWidth, sourceHeight)
              || (double)sourceWidth * sourceHeight / 1_000_000d > MaxSourceMegapixels
            ? ImageFilterLevel.None
            : Level;
}
