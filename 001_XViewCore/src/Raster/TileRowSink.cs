using System.Collections.Concurrent;
using System.Threading.Tasks;
using BitMiracle.LibTiff.Classic;

namespace XView.Core.Raster;

/// <summary>
/// <see cref="BandSlot"/> 을 타일로 잘라 <b>쓰레드 여럿</b>이 JPEG 로 만들고,
/// 그 결과를 순서대로 넣는다.
/// </summary>
/// <remarks>
/// 타일 하나의 JPEG 인코딩은 <b>서로 독립</b>이다 — 같은 슬롯에서 잘라 낸 서로 다른 위치라 입력도
/// 다르다. 그래서 인코딩은 열마다 병렬로 두고, <b>쓰는 것만</b> 순서대로 한다.
/// </remarks>
internal sealed class TileRowSink
{
    private const int TileSize = 256;

    /// <summary>열을 나누는 쓰레드의 최대 수.</summary>
    private static readonly int MaxEncoders = Math.Min(8, Environment.ProcessorCount);

    private readonly Tiff _tif;
    private readonly int _width, _height, _quality;
    private readonly Photometric _photometric;
    private readonly int _subsampling;
    private readonly int _columns;
    /// <summary>이미지 하나의 <b>표</b> — 타일마다 바뀌지 않을 것으로 <b>짐작하지 않고</b> 검사한다.</summary>
    private readonly byte[] _tables;
    private readonly IBakeProgress? _progress;
    /// <summary>현재 타일<b>행</b>의 조각들 — 채우고 <b>쓴 뒤 비운다</b>.</summary>
    private readonly TileJpeg[] _pieces;
    private readonly ParallelOptions _options;
    /// <summary>포장 비트맵 — 타일은 256칸으로 <b>같아서</b> 한 묶음을 <b>만들었다 버리지 않는다</b>.</summary>
    private readonly ConcurrentBag<byte[]> _scratch = new();

    public TileRowSink(Tiff tif, int width, int height, int quality,
        Photometric photometric, int subsampling, byte[] tables, IBakeProgress? progress)
    {
        ArgumentNullException.ThrowIfNull(tif);
        ArgumentNullException.ThrowIfNull(tables);
        _tif = tif; _width = width; _height = height; _quality = quality;
        _photometric = photometric; _subsampling = subsampling;
        _tables = tables; _progress = progress;
        // Ceiling division: 1000 pixels wide gives (999 / 256) + 1 = 4 tile columns, the last one
        // 232 wide. A width of zero or less would give zero or fewer columns.
        _columns = (width - 1) / TileSize + 1;
        _pieces = new TileJpeg[_columns];
        // Encoding runs on at most min(8, ProcessorCount) threads; writing stays on the calling
        // thread.
        _options = new ParallelOptions { MaxDegreeOfParallelism = MaxEncoders };
    }

    /// <summary>쓰기가 실패한 원인(디스크·권한) — 호출자가 <b>기대한 실패</b>와 구분해 던진다.</summary>
    public IOException? Failure { get; private set; }

    /// <summary>
    /// 타일을 만들거나 적지 못한 까닭 — 입출력 실패가 아니다.
    /// </summary>
    public string? Refusal { get; private set; }

    /// <summary>
    /// 슬롯 하나의 행을 타일로 잘라 인코딩한 뒤 쓴다.
    /// </summary>
    public bool Consume(in BandSlot slot)
    {
        // slot 은 in — 람다가 잡을 수 없어 지역 변수에 담아 둔다.
        var band = slot.Pixels;
        var top = slot.Top;
        var rows = slot.Rows;

        // 인코딩만 병렬이다 — 잘라 낸 서로 다른 위치라 서로 기다리지 않는다.
        Parallel.For(0, _columns, _options,
            RentTile,
            (column, _, tile) =>
            {
                // Each column writes only its own _pieces slot, so the parallel bodies share no
                // writable state apart from the scratch bag, which is concurrent.
                EncodeColumn(band, rows, column, tile);
                return tile;
            },
            ReturnTile);

        // Writing starts only after Parallel.For returns, so every piece of the row is complete
        // and tiles reach the file in column order.
        if (!WriteRow(top)) return false;

        // The last band can extend below the image, so progress is capped at the height.
        _progress?.Report(Math.Min(top + rows, _height), _height);
        return true;
    }

    private void EncodeColumn(byte[] band, int rows, int column, byte[] tile)
    {
        var left = column * TileSize;
        // The rightmost column can be narrower than a tile, e.g. 1000 - 768 = 232 pixels.
        var width = Math.Min(TileSize, _width - left);
        // The source stride is _width * 4 bytes per row, while each rented buffer holds TileSize *
        // TileSize * 3 bytes.
        TilePacker.Pack(band, _width * 4, left, width, rows, TileSize, tile);
        _pieces[column] = TileJpegEncoder.Encode(tile, TileSize, _quality, _photometric, _subsampling);
    }

    /// <summary>
    /// 만들어 둔 타일 행을 순서대로 적는다. 조각이 거부됐으면 그것을 쓰지 않고 <b>멈춘다</b>.
    /// 빈 자리는 <b>비워 두어야</b> 다음 행을 만드는 쪽이 다시 채운다.
    /// </summary>
    private bool WriteRow(int top)
    {
        try
        {
            for (var column = 0; column < _columns; column++)
            {
                var piece = _pieces[column];
                // The slot is cleared before any check, so a refused row leaves no stale piece
                // behind for the next row.
                _pieces[column] = default;          // 다음 행이 다시 채우게 그 자리를 비운다
                if (!piece.IsEncoded)
                {
                    Refusal = $"타일을 인코딩하지 못했다 ({column * TileSize}, {top})";
                    return false;
                }
                // 압축 데이터는 표와 분리되어 적히므로, 모든 타일이 이미지 하나의 표를 쓰는지 여기서 확인한다.
                if (!piece.Tables.AsSpan().SequenceEqual(_tables))
                {
                    Refusal = $"타일마다 JPEG 표가 다르다 ({column * TileSize}, {top})";
                    return false;
                }

                var bytes = piece.Bytes;
                // The z coordinate and sample index are 0, so one plane and one sample index are
                // assumed.
                var index = _tif.ComputeTile(column * TileSize, top, 0, 0);
                // A short write count is recorded as a Refusal, while an IOException goes to
                // Failure, so callers can tell the two apart.
                if (_tif.WriteRawTile(index, bytes, bytes.Length) != bytes.Length)
                {
                    Refusal = $"타일 {index} 을 적지 못했다";
                    return false;
                }
            }
            return true;
        }
        catch (IOException ex)
        {
            Failure = ex;
            return false;
        }
    }

    /// <summary>
    /// Buffers are reused across rows because every tile has the same size; a fresh one is
    /// allocated only when the bag is empty.
    /// </summary>
    private byte[] RentTile() => _scratch.TryTake(out var tile) ? tile : new byte[TileSize * TileSize * 3];
    private void ReturnTile(byte[] tile) => _scratch.Add(tile);
}
