namespace XView.Core.Raster;

/// <summary>Why a recompression was refused before anything was decoded.</summary>
public enum RecompressRefusal
{
    None = 0,

    /// <summary>Not a valid TIFF header — nothing got far enough to be called unsupported.</summary>
    Unreadable,

    /// <summary>Readable, but stripped and not tiled: <c>tile_count</c> reads 0 on every one of them.</summary>
    NotTiled,

    /// <summary>Tiled, but its codec is not in the recompressible set.</summary>
    UnsupportedTiles,

    /// <summary>Supported codec, unsupported pixel format for that codec.</summary>
    UnsupportedPixels,

    /// <summary>Inefficient strips above the strip route's size cap.</summary>
    OversizedStrips,
}
