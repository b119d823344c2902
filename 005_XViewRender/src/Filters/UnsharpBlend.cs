using System;

namespace XView.Render.Filters;

/// <summary>
/// How the line-art pass combines the sharpened image with its blur: a weight for
/// the source and a weight for the blur.
/// </summary>
public readonly record struct UnsharpBlend(float SourceAmount, float BlurAmount)
{
    /// <summary>The blur weight per unit of amount.</summary>
    public const float WeightPerAmount = 0.3f;

    /// <summary>The blur weight's ceiling.</summary>
    public const float MaxWeight = 1f;

    /// <summary>A source weight of 1 with zero for the blur, which changes nothing.</summary>
    public static UnsharpBlend Identity => new(1, 0);

    /// <summary>True when there is no blur to combine.</summary>
    public bool IsIdentity => BlurAmount == 0;

    /// <summary>The line-art blend for an <see cref="ImageFilterLevel.LineArt"/>
    /// amount: the blur weight is the amount times <see cref="WeightPerAmount"/>, capped
    /// at <see cref="MaxWeight"/>, subtracted from the source so the weights sum to one.
    /// Non-positive and non-finite amounts get <see cref="Identity"/>.</summary>
    public static UnsharpBlend ForLineArt(float amount)
    {
        // NaN and infinities would spread into both weights, so they yield the identity instead.
        if (!float.IsFinite(amount) || amount <= 0)
            return Identity;
        // Example: an amount of 1.2 gives a blur weight of 0.36, and any amount of about 3.34 or
        // more hits the cap of 1.
        var blur = Math.Clamp(amount * WeightPerAmount, 0f, MaxWeight);
        // A negative blur weight makes this an unsharp mask; for example, 1.36 and -0.36 sum to 1,
        // so flat areas keep their brightness.
        return new UnsharpBlend(1 + blur, -blur);
    }
}
