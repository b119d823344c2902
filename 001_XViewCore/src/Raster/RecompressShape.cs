using BitMiracle.LibTiff.Classic;

namespace XView.Core.Raster;

/// <summary>Header-only facts a recompress plan needs: no pixels, no upsample.</summary>
/// <remarks>RowsPerStrip is meaningful only when not tiled.</remarks>
public readonly record struct RecompressShape(int Width, int Height, bool IsTiled, int TileWidth, int TileHeight, int SamplesPerPixel, int BitsPerSample, bool IsContiguous, bool HasAlpha, int RowsPerStrip = 0)
{
    /// <summary>Strips in the image, or zero when it is tiled or rows-per-strip is unset.</summary>
    public int StripCount => IsTiled || RowsPerStrip <= 0 ? 0 : CeilingDivide(Height, RowsPerStrip);

    /// <summary>Uncompressed bytes in one full strip (zero when strips are undefined).</summary>
    public long StripBytes => IsTiled || RowsPerStrip <= 0 ? 0 : (long)RowsPerStrip * Width * SamplesPerPixel;

    /// <summary>Tiles in the image, or zero when it is not tiled.</summary>
    public long TileCount => IsTiled && TileWidth > 0 && TileHeight > 0
        ? (long)CeilingDivide(Width, TileWidth) * CeilingDivide(Height, TileHeight)
        : 0;

    /// <summary>Tile columns in a tiled image.</summary>
    public int Columns => IsTiled && TileWidth > 0 ? CeilingDivide(Width, TileWidth) : 0;

    /// <summary>Tile rows in a tiled image.</summary>
    public int Rows => IsTiled && TileHeight > 0 ? CeilingDivide(Height, TileHeight) : 0;

    /// <summary>
    /// Reads the current page's header-only recompress shape; missing tags use their fallbacks.
    /// </summary>
    public static RecompressShape Read(Tiff tif)
    {
        ArgumentNullException.ThrowIfNull(tif);
        var width = GetInt(tif, TiffTag.IMAGEWIDTH, 0);
        var height = GetInt(tif, TiffTag.IMAGELENGTH, 0);
        var tiled = tif.IsTiled();
        return new(
            width,
            height,
            tiled,
            tiled ? GetInt(tif, TiffTag.TILEWIDTH, 0) : 0,
            tiled ? GetInt(tif, TiffTag.TILELENGTH, 0) : 0,
            GetInt(tif, TiffTag.SAMPLESPERPIXEL, 1),
            GetInt(tif, TiffTag.BITSPERSAMPLE, 1),
            GetInt(tif, TiffTag.PLANARCONFIG, 1) == (int)PlanarConfig.CONTIG,
            ReadAlpha(tif),
            tiled ? 0 : ReadRowsPerStrip(tif, height));
    }

    /// <summary>An entry at or under `height` is consumed; anything else means the whole image in one strip.</summary>
    private static int ReadRowsPerStrip(Tiff tif, int height)
    {
        var rows = GetInt(tif, TiffTag.ROWSPERSTRIP, height);
        // A value of zero, a negative value or one above the height means one strip holds the
        // whole image; Math.Max keeps it at least 1.
        return rows > 0 && rows <= height ? rows : Math.Max(height, 1);
    }

    /// <summary>Whether the ExtraSamples tag declares at least one extra sample.</summary>
    private static bool ReadAlpha(Tiff tif)
    {
        var extra = tif.GetField(TiffTag.EXTRASAMPLES);
        // The field comes back as count then values, so at least two entries are needed before the
        // count is read.
        return extra is { Length: >= 2 } && extra[0].ToInt() is not < 1;
    }

    /// <summary>Reads an integer tag, or the fallback when the tag is absent.</summary>
    private static int GetInt(Tiff tif, TiffTag tag, int fallback)
    {
        var value = tif.GetField(tag);
        return value is { Length: > 0 } ? value[0].ToInt() : fallback;
    }

    /// <summary>Counts whole pieces covering `value`.</summary>
    private static int CeilingDivide(int value, int divisor) => (value - 1) / divisor + 1;
}
