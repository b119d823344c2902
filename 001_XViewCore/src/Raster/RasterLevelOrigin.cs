namespace XView.Core.Raster;

/// <summary>
/// How a level descriptor was derived from its source, which decides what reading it costs.
/// </summary>
public enum RasterLevelOrigin
{
    /// <summary>A real level decoded from its own block grid.</summary>
    Directory,

    /// <summary>Derived by keeping every s-th row of a real level; full-width blocks.</summary>
    RowSkip,

    /// <summary>
    /// Level 0 only: the codec's compressed-domain shrink-on-load.
    /// </summary>
    CodecScale,
}
