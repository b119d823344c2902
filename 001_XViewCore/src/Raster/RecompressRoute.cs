namespace XView.Core.Raster;

/// <summary>
/// The route <see cref="RasterFileBaker"/> will take before it has read a row of the source.
/// </summary>
public enum RecompressRoute
{
    /// <summary>
    /// Pairs with a RecompressRefusal value other than None, which gives the reason.
    /// </summary>
    Refused = 0,

    /// <summary>Decode → re-encode.</summary>
    Tiles = 1,

    /// <summary>Inefficient strips.</summary>
    Strips = 2,
}
