using System;
using System.Collections.Generic;
using BitMiracle.LibTiff.Classic;
using XView.Core.Codecs;

namespace XView.Core.Raster;

/// <summary>
/// Encodes one packed tile through the recompression ladder: JPEG at each quality, then
/// Deflate. Every JPEG encoding round-trips through libtiff and is scored against its
/// source RGB. The decode scratch is shared across the ladder.
/// </summary>
internal sealed class TileLadderProbe
{
    private readonly int _tileSize;
    private readonly int _samples;
    private readonly byte[] _rgb;
    private readonly byte[] _decoded;

    static TileLadderProbe()
    {
        TiffQuietErrorHandler.Install();
    }

    public TileLadderProbe(int tileSize, int samples)
    {
        _tileSize = tileSize;
        _samples = samples;
        // At least one byte so a zero tile size still allocates valid arrays.
        _rgb = new byte[Math.Max(1, tileSize * tileSize * 3)];
        _decoded = new byte[_rgb.Length];
    }

    /// <summary>
    /// The ladder is run on the edge-extended tile, so the padded edges compress like any
    /// other part of it; the error is scored over live, opaque pixels only. Returns null
    /// when any encoding in the ladder fails or does not decode back.
    /// </summary>
    public TileLadderResult? Measure(byte[] tile, int columns, int rows, bool keepPixels)
    {
        ArgumentNullException.ThrowIfNull(tile);

        // The opaque count and the RGB copy are taken before edge extension, which overwrites the
        // padded pixels.
        long opaque = Fold(tile, columns, rows);
        TileEdgeExtender.Extend(tile, columns, rows, _tileSize, _samples);
        // The RGB scratch is extended separately because Fold copied the unpadded tile.
        TileEdgeExtender.Extend(_rgb, columns, rows, _tileSize, 3);

        ReadOnlySpan<int> qualities = RecompressQuality.Ladder;
        // One slot per quality plus a last slot for Deflate; the Deflate error stays zero since it
        // is lossless.
        long[] bytes = new long[qualities.Length + 1];
        double[] error = new double[qualities.Length + 1];
        List<byte[]>? pixels = keepPixels ? new List<byte[]>(qualities.Length + 1) : null;

        for (int index = 0; index < qualities.Length; index++)
        {
            TileJpeg piece = TileJpegEncoder.Encode(_rgb, _tileSize, qualities[index], Photometric.YCBCR, 2);

            if (!piece.IsEncoded || !DecodeBack(piece, qualities[index]))
            {
                return null;
            }

            bytes[index] = piece.Bytes.Length;
            error[index] = SquaredError(tile, columns, rows);
            // Copied because _decoded is overwritten by the next quality step.
            pixels?.Add(_decoded.AsSpan().ToArray());
        }

        // Deflate encodes the full-sample tile, alpha included, not the RGB scratch.
        byte[]? deflated = TileDeflateEncoder.Encode(tile, _tileSize, _samples);

        if (deflated is null)
        {
            return null;
        }

        bytes[qualities.Length] = deflated.Length;
        // The lossless step is recorded as the RGB source itself.
        pixels?.Add(_rgb.AsSpan().ToArray());

        return new TileLadderResult(bytes, error, opaque, pixels is null ? null : new TileLadderPixels(_rgb.AsSpan().ToArray(), pixels));
    }

    /// <summary>
    /// Copies the first three samples of every pixel into the RGB scratch and counts the
    /// live pixels that are opaque; without an alpha sample every live pixel counts.
    /// Padded pixels are excluded from the count.
    /// </summary>
    private long Fold(byte[] tile, int columns, int rows)
    {
        int pixels = _tileSize * _tileSize;
        long count = 0;

        // Reads the first three samples of each pixel, so samples must be at least 3.
        for (int pixel = 0, rgb = 0, band = 0; pixel < pixels; pixel++, rgb += 3, band += _samples)
        {
            _rgb[rgb] = tile[band];
            _rgb[rgb + 1] = tile[band + 1];
            _rgb[rgb + 2] = tile[band + 2];

            // With 4 or more samples the fourth is taken as alpha and zero means transparent.
            if (IsLive(pixel, columns, rows) && (_samples < 4 || tile[band + 3] != 0))
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Squared error over the live, opaque pixels of the stored RGB against the decoded one.
    /// The padded pixels are in neither operand — they exist only to compress well — and
    /// transparent pixels carry no signal.
    /// </summary>
    private double SquaredError(byte[] tile, int columns, int rows)
    {
        int pixels = _tileSize * _tileSize;
        double error = 0;

        for (int pixel = 0; pixel < pixels; pixel++)
        {
            if (!IsLive(pixel, columns, rows) || (_samples >= 4 && tile[(pixel * _samples) + 3] == 0))
            {
                continue;
            }

            for (int channel = 0; channel < 3; channel++)
            {
                // Both arrays are 3 bytes per pixel, so the RGB index is used for both.
                int delta = _decoded[(pixel * 3) + channel] - _rgb[(pixel * 3) + channel];
                error += (double)delta * delta;
            }
        }

        return error;
    }

    /// <summary>
    /// For a 256 px tile, pixel 513 is column 1 of row 2, live when columns &gt; 1 and rows &gt; 2.
    /// </summary>
    private bool IsLive(int pixel, int columns, int rows) =>
        pixel % _tileSize < columns && pixel / _tileSize < rows;

    private bool DecodeBack(TileJpeg piece, int quality)
    {
        // Extra room over the scan size for the TIFF header and tags.
        MemoryTiffStream written = new(piece.Bytes.Length + 8192);

        using (Tiff? tif = Tiff.ClientOpen("xview-probe", "w", clientData: null, written))
        {
            if (tif is null)
            {
                return false;
            }

            tif.SetField(TiffTag.IMAGEWIDTH, _tileSize);
            tif.SetField(TiffTag.IMAGELENGTH, _tileSize);
            tif.SetField(TiffTag.TILEWIDTH, _tileSize);
            tif.SetField(TiffTag.TILELENGTH, _tileSize);
            // The tables from the encoder are attached so the raw scan decodes as it was encoded.
            TiffTileRecompressor.DescribeJpeg(tif, quality, piece.Tables);

            if (tif.WriteRawTile(0, piece.Bytes, piece.Bytes.Length) != piece.Bytes.Length)
            {
                return false;
            }

            tif.FlushData();
        }

        using Tiff? reader = Tiff.ClientOpen("xview-probe", "r", clientData: null, new MemoryTiffStream(written.Buffer, written.Length));

        if (reader is null)
        {
            return false;
        }

        // Have libtiff convert the decoded scan to RGB.
        reader.SetField(TiffTag.JPEGCOLORMODE, JpegColorMode.RGB);

        // A length of -1 decodes the whole tile into _decoded.
        return reader.ReadEncodedTile(0, _decoded, 0, -1) > 0;
    }
}
