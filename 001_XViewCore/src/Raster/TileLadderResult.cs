namespace XView.Core.Raster;

/// <summary>
/// One tile's measurement through the recompression ladder: encoded sizes, squared
/// errors and the count of opaque pixels.
/// </summary>
internal sealed record TileMeasurement(long Aux, long[] Bytes, double[] SquaredError, long OpaquePixels);

/// <summary>
/// One tile through the probe's ladder. <see cref="Pixels"/> is null when the caller did
/// not ask for the pixels.
/// </summary>
internal sealed record TileLadderResult(long[] Bytes, double[] SquaredError, long OpaquePixels, TileLadderPixels? Pixels);
