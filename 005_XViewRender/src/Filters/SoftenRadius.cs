using System;

namespace XView.Render.Filters;

/// <summary>
/// How far the soften transfer may reach on either side of a pixel, in DIPs: the
/// amount times <see cref="PixelsPerAmount"/>, capped at <see cref="MaxPixels"/>.
/// </summary>
public readonly record struct SoftenRadius(float Pixels)
{
    /// <summary>
    /// The reach, in DIPs, of one amount point.
    /// </summary>
    public const float PixelsPerAmount = 0.4f;

    /// <summary>
    /// The widest reach any amount gets.
    /// </summary>
    public const float MaxPixels = 1.5f;

    /// <summary>The largest useful soften amount.</summary>
    public const float MaxUsefulAmount = 3.75f;

    /// <summary>No softening.</summary>
    public static SoftenRadius None => new(0f);

    /// <summary>True when no softening reaches the pixel.</summary>
    public bool IsNone => Pixels <= 0f;

    /// <summary>
    /// The reach for <paramref name="amount"/>, in DIPs. Non-positive and
    /// non-finite amounts get <see cref="None"/>.
    /// </summary>
    public static SoftenRadius ForAmount(float amount)
    {
        // NaN fails IsFinite, and the clamp alone would not remove it, so it is rejected here.
        if (!float.IsFinite(amount) || amount <= 0f)
            return None;
        // Example: an amount of 1.2 gives 0.48 DIP, and an amount of 3.75 reaches the 1.5 cap,
        // which is why MaxUsefulAmount is 3.75.
        return new SoftenRadius(Math.Clamp(amount * PixelsPerAmount, 0f, MaxPixels));
    }
}
