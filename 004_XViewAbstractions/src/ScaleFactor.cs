using System.Text;

namespace XView.Abstractions;

/// <summary>Decoder/filter scale reduction expressed as a fraction.</summary>
public readonly record struct ScaleFactor(int Numerator, int Denominator)
{
    /// <summary>1:1 (no scaling).</summary>
    public static ScaleFactor One => new(1, 1);

    /// <summary>Effective scale as a fraction. Returns 1.0 if denominator is zero.</summary>
    public double Value => Denominator == 0 ? 1.0 : (double)Numerator / Denominator;

    /// <summary>True when Numerator &lt; Denominator (downscale).</summary>
    public bool IsReduction => Numerator < Denominator;

    /// <summary>
    /// Formats as numerator/denominator, e.g. 1/2 whose Value is 0.5 and IsReduction true; a zero
    /// denominator still prints as n/0.
    /// </summary>
    public override string ToString() => $"{Numerator}/{Denominator}";
}
