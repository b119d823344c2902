using System;
using BitMiracle.LibTiff.Classic;
using XView.Core.Codecs;

namespace XView.Core.Raster;

/// <summary>
/// Encodes one tile's JPEG scan via libtiff. The whole tile is written in a single
/// WriteTile call into an in-memory TIFF, and the raw scan and its JPEG tables are then
/// read back out of that file.
/// </summary>
internal static class TileJpegEncoder
{
    private const int InitialCapacity = 64 * 1024;

    private const string StreamName = "xview-tile";

    static TileJpegEncoder() => TiffQuietErrorHandler.Install();

    /// <summary>Returns default when libtiff cannot open, write or read back the tile.</summary>
    public static TileJpeg Encode(byte[] tile, int tileSize, int quality, Photometric photometric, int subsampling)
    {
        ArgumentNullException.ThrowIfNull(tile);

        // Grows as libtiff writes; the 64 KiB start only avoids early reallocation.
        MemoryTiffStream stream = new(InitialCapacity);

        // The file must be closed before reading back, so the write and the read use separate Tiff
        // instances.
        using (Tiff? tif = Tiff.ClientOpen(StreamName, "w", clientData: null, stream))
        {
            if (tif is null)
            {
                return default;
            }

            Describe(tif, tileSize, quality, photometric, subsampling);

            // Writes the whole tile as tile 0; tile must hold tileSize * tileSize * 3 bytes.
            if (tif.WriteTile(tile, 0, 0, 0, 0) < 0)
            {
                return default;
            }

            // Flushes the encoded tile into the stream before disposal finishes the file.
            tif.FlushData();
        }

        return ReadBack(stream);
    }

    /// <summary>
    /// The JPEG tables of an all-zero 3-sample tile of the same shape, quality, photometric
    /// and subsampling as the tiles <see cref="Encode"/> is given; empty when encoding fails.
    /// </summary>
    public static byte[] Tables(int tileSize, int quality, Photometric photometric, int subsampling)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(tileSize);

        // All zeros because only the tables are wanted, and they depend on shape, quality,
        // photometric and subsampling.
        byte[] rgb = new byte[tileSize * tileSize * 3];

        // A failed encode leaves Tables null, which becomes an empty array here.
        return Encode(rgb, tileSize, quality, photometric, subsampling).Tables ?? [];
    }

    // Reopens the written file and returns the raw scan of its only tile together with
    // the JPEGTables field libtiff recorded for it.
    private static TileJpeg ReadBack(MemoryTiffStream written)
    {
        using Tiff? tif = Tiff.ClientOpen(StreamName, "r", clientData: null, new MemoryTiffStream(written.Buffer, written.Length));

        if (tif is null)
        {
            return default;
        }

        // The tile is read raw, without decoding, so the bytes are the scan exactly as libtiff
        // stored it.
        int size = (int)tif.RawTileSize(0);

        if (size <= 0)
        {
            return default;
        }

        byte[] bytes = new byte[size];

        if (tif.ReadRawTile(0, bytes, 0, size) != size)
        {
            return default;
        }

        // GetField returns the tag's count first and its bytes second, hence the length check and
        // index 1.
        FieldValue[]? jpegTables = tif.GetField(TiffTag.JPEGTABLES);

        if (jpegTables is null || jpegTables.Length < 2)
        {
            return default;
        }

        return new TileJpeg(bytes, jpegTables[1].GetBytes());
    }

    /// <summary>
    /// Sets the single-tile shape of 8-bit, 3-sample contiguous pixels, the photometric
    /// (with its subsampling for YCbCr), JPEG compression and quality, and
    /// <see cref="JpegColorMode.RGB"/> so libtiff does the color conversion itself.
    /// </summary>
    private static void Describe(Tiff tif, int tileSize, int quality, Photometric photometric, int subsampling)
    {
        tif.SetField(TiffTag.IMAGEWIDTH, tileSize);
        tif.SetField(TiffTag.IMAGELENGTH, tileSize);
        tif.SetField(TiffTag.BITSPERSAMPLE, 8);
        tif.SetField(TiffTag.SAMPLESPERPIXEL, 3);
        tif.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
        tif.SetField(TiffTag.PHOTOMETRIC, photometric);

        if (photometric == Photometric.YCBCR)
        {
            // The same factor is used horizontally and vertically, so 2 means 2x2 chroma
            // subsampling.
            tif.SetField(TiffTag.YCBCRSUBSAMPLING, subsampling, subsampling);
        }

        tif.SetField(TiffTag.TILEWIDTH, tileSize);
        tif.SetField(TiffTag.TILELENGTH, tileSize);
        tif.SetField(TiffTag.COMPRESSION, Compression.JPEG);
        tif.SetField(TiffTag.JPEGQUALITY, quality);
        // Lets the caller pass RGB pixels while the file stores YCbCr.
        tif.SetField(TiffTag.JPEGCOLORMODE, JpegColorMode.RGB);
    }
}
