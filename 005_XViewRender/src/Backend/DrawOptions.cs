using System;
using XView.Abstractions;

namespace XView.Render.Backend;

/// <summary>
/// Everything the render path asks of a backend for one page handoff: orientation,
/// interpolation, opacity and brightness.
/// </summary>
public readonly record struct DrawOptions(
    ImageOrientation Orientation,
    InterpolationQuality Interpolation,
    float Opacity,
    bool IsOpaque,
    PageBrightness Brightness)
{
    /// <summary>
    /// The neutral default is an upright page, linear sampling, full opacity and no brightness
    /// change.
    /// </summary>
    public static DrawOptions Default => new(ImageOrientation.Normal, InterpolationQuality.Linear, 1, true, PageBrightness.Neutral);

    /// <summary>True when <see cref="Orientation"/> swaps the draw surface's axes, so the page must be fit
    /// into the <em>other</em> pair of surface dimensions than its decoded ones.</summary>
    public bool SwapsAxes => (byte)Orientation >= (byte)ImageOrientation.Transpose;
}

/// <summary>
/// The brightening or darkening a reader asks for, in fixed steps from neutral.
/// </summary>
public readonly record struct PageBrightness : IEquatable<PageBrightness>
{
    /// <summary>
    /// Steps are stored, not factors, so equality and neutrality are exact integer comparisons.
    /// </summary>
    public const float NeutralFactor = 1;

    /// <summary>The factor one step changes.</summary>
    public const float StepSize = 0.05f;

    /// <summary>The most steps either side of neutral.</summary>
    public const int MaxSteps = 12;

    /// <summary>The darkest factor.</summary>
    public const float MinFactor = NeutralFactor - MaxSteps * StepSize;

    /// <summary>The lightest factor — <see cref="MinFactor"/>'s mirror on the other side of
    /// <see cref="NeutralFactor"/>.</summary>
    public const float MaxFactor = NeutralFactor + MaxSteps * StepSize;

    private readonly int _steps;

    /// <summary>
    /// This constructor is private so only the clamped factories can create values; default gives
    /// zero steps, which is neutral.
    /// </summary>
    private PageBrightness(int steps) => _steps = steps;

    /// <summary>No adjustment.</summary>
    public static PageBrightness Neutral => default;

    /// <summary>Signed step count from neutral.</summary>
    public int Steps => _steps;

    /// <summary>The multiplier: <see cref="NeutralFactor"/> plus <see cref="Steps"/> steps.</summary>
    public float Factor => NeutralFactor + _steps * StepSize;

    /// <summary><paramref name="steps"/> away from neutral, clamped to the supported range.</summary>
    public static PageBrightness OfSteps(int steps) =>
        new(Math.Clamp(steps, -MaxSteps, MaxSteps));



    /// <summary>The stepped brightness whose <see cref="Factor"/> is nearest
    /// <paramref name="factor"/>, clamped to the supported range. A non-finite factor
    /// is neutral.</summary>
    public static PageBrightness Of(float factor)
    {
        if (!float.IsFinite(factor))
            return Neutral;
        // Example: a factor of 1.12 gives 0.12 / 0.05 = 2.4, which rounds to 2 steps, a factor of
        // about 1.1. Clamping before the int cast keeps huge factors from overflowing the
        // conversion.
        return OfSteps((int)Math.Clamp(MathF.Round((factor - NeutralFactor) / StepSize), -MaxSteps, MaxSteps));
    }

    /// <summary><paramref name="steps"/> more than this (negative darkens), re-clamped — the reader's
    /// darker/lighter commands compose.</summary>
    public PageBrightness Shift(int steps) => OfSteps((int)Math.Clamp((long)_steps + steps, -MaxSteps, MaxSteps));

    /// <summary>True when applying it changes nothing.</summary>
    public bool IsNeutral => _steps == 0;
}
