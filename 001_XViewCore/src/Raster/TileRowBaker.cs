using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using BitMiracle.LibTiff.Classic;

namespace XView.Core.Raster;

/// <summary>
/// Bakes one band's tile row into its compressed scans: rent, pack, encode in parallel,
/// collect. Tiles are packed with <see cref="BandTilePacker"/> and the scratch buffers
/// are reused across calls.
/// </summary>
internal sealed class TileRowBaker
{
    private readonly ParallelOptions _options;

    private readonly int _tileSize;

    private readonly int _quality;

    private readonly int _inSamples;

    private readonly int _outSamples;

    private readonly byte[] _tables;

    private readonly ConcurrentBag<byte[]> _scratch = new();

    public TileRowBaker(int tileSize, int quality, int inSamples, int outSamples, byte[] tables)
    {
        ArgumentNullException.ThrowIfNull(tables);

        _tileSize = tileSize;
        _quality = quality;
        _inSamples = inSamples;
        _outSamples = outSamples;
        _tables = tables;
        // At least one worker even if the processor count reports zero.
        _options = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount) };
    }

    /// <summary>False when any tile failed to encode or its JPEG tables are not the shared set.</summary>
    public bool TryBake(byte[] band, int bandWidth, int rows, byte[][] pieces)
    {
        ArgumentNullException.ThrowIfNull(band);
        ArgumentNullException.ThrowIfNull(pieces);

        // Each worker rents a scratch tile once, reuses it for its columns, and returns it to the
        // bag when done.
        Parallel.For(
            0,
            pieces.Length,
            _options,
            Rent,
            (column, _, tile) =>
            {
                // Each column's tile starts at column * tileSize in the band; every tile writes
                // only its own slot of pieces.
                BandTilePacker.Pack(band, bandWidth, _inSamples, column * _tileSize, 0, rows, _tileSize, _outSamples, tile);
                pieces[column] = Encode(tile);
                return tile;
            },
            _scratch.Add);

        for (int column = 0; column < pieces.Length; column++)
        {
            // A null slot marks a failed encode or mismatched tables; the first one fails the row.
            if (pieces[column] is null)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Deflate when the quality is zero; otherwise a JPEG scan, kept only when its tables
    /// are byte-identical to the shared set.
    /// </summary>
    private byte[]? Encode(byte[] tile)
    {
        if (_quality == 0)
        {
            return TileDeflateEncoder.Encode(tile, _tileSize, _outSamples);
        }

        TileJpeg piece = TileJpegEncoder.Encode(tile, _tileSize, _quality, Photometric.YCBCR, 2);

        // Every tile must share one table set so the file can store a single JPEGTables field.
        return piece.IsEncoded && piece.Tables!.AsSpan().SequenceEqual(_tables) ? piece.Bytes : null;
    }

    private byte[] Rent()
    {
        // Scratch tiles are sized for the output sample count and are reused across calls.
        return _scratch.TryTake(out byte[]? scratch) ? scratch : new byte[_tileSize * _tileSize * _outSamples];
    }
}
