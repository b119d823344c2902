namespace XView.Abstractions;

/// <summary>
/// Width and height are not checked on construction; IsValid reports whether both are positive,
/// e.g. 0x600 gives ByteLength 0.
/// </summary>
public readonly record struct PageDimensions(int Width, int Height)
{
    /// <summary>Aspect ratio as width/height. Returns 1.0 if height is zero.</summary>
    public double AspectRatio => Height == 0 ? 1.0 : (double)Width / Height;

    /// <summary>Estimated decoded byte length (BGRA, 4 bytes/pixel), using <see cref="long"/> to avoid int overflow.</summary>
    public long ByteLength => (long)Width * Height * 4L;

    /// <summary>True when both dimensions are positive.</summary>
    public bool IsValid => Width > 0 && Height > 0;

    /// <summary>
    /// Formats as "WIDTHxHEIGHT", e.g. 1200x1800.
    /// </summary>
    public override string ToString() => $"{Width}x{Height}";
}
