using XView.Abstractions;

namespace XView.Core.Raster;

/// <summary>
/// 코덱이 준 1/1 띠를 받아 레벨마다 칸으로 짜 보낸다. 각 레벨의 띠는
/// <see cref="TileRowBaker"/>가 칸으로 짜고, 반으로 줄인 띠는 다음 레벨에 모아
/// 256줄이 차면 그 레벨도 같은 식으로 짜 보낸다.
/// </summary>
internal sealed class LevelCascade
{
    /// <summary>축소 레벨 띠 하나의 두께(줄 수).</summary>
    private const int TileSize = 256;

    private readonly IReadOnlyList<PageDimensions> _levels;
    private readonly TileRowBaker _baker;
    private readonly Func<int, int, byte[][], bool> _emit;
    /// <summary>각 레벨의 모으는 띠 — 0단은 받은 띠를 그대로 쓰니 비워 둔다.</summary>
    private readonly byte[][] _bands;
    /// <summary>레벨마다 짜깁기가 채우는 칸 묶음.</summary>
    private readonly List<byte[][]> _pieces;
    private readonly int[] _filled;
    private readonly int[] _emitted;
    private readonly int _samples;

    public LevelCascade(IReadOnlyList<PageDimensions> levels, int samples,
        TileRowBaker baker, Func<int, int, byte[][], bool> emit)
    {
        ArgumentNullException.ThrowIfNull(levels);
        ArgumentNullException.ThrowIfNull(baker);
        ArgumentNullException.ThrowIfNull(emit);

        _levels = levels;
        _samples = samples;
        _baker = baker;
        _emit = emit;
        _bands = new byte[levels.Count][];
        _pieces = new List<byte[][]>(levels.Count);
        _filled = new int[levels.Count];
        _emitted = new int[levels.Count];

        for (int i = 0; i < levels.Count; i++)
        {
            // The long cast stops width * 256 * samples from overflowing int before the array size
            // is checked.
            _bands[i] = i == 0 ? null! : new byte[levels[i].Width * (long)TileSize * samples];
            _pieces.Add(new byte[ColumnsOf(levels[i].Width)][]);
        }
    }

    /// <summary>
    /// 레벨 하나에 <paramref name="rows"/> 줄의 띠를 넣는다 — 칸으로 짜 보내고, 줄인 띠를
    /// 다음 레벨로 넘긴다.
    /// </summary>
    /// <returns>짜기와 보내기가 모두 되었으면 <c>true</c>, 아니면 <c>false</c>.</returns>
    public bool Feed(int level, byte[] band, int rows)
    {
        ArgumentNullException.ThrowIfNull(band);
        if (rows <= 0)
        {
            return true;
        }

        byte[][] pieces = _pieces[level];
        if (!_baker.TryBake(band, _levels[level].Width, rows, pieces))
        {
            return false;
        }

        // The row index is counted in tiles. For example, after 512 rows have been emitted, the
        // next tile row is 2.
        if (!_emit(level, _emitted[level] / TileSize, pieces))
        {
            return false;
        }

        _emitted[level] += rows;
        // Tiles are emitted before halving, so a coarser level's tiles always follow the finer
        // rows that produced them.
        return Cascade(level, band, rows);
    }

    /// <summary>
    /// 다 차지 않은 채 남은 축소 레벨 띠를 마저 짜 보낸다.
    /// </summary>
    public bool Flush()
    {
        for (int level = 1; level < _levels.Count; level++)
        {
            if (_filled[level] > 0)
            {
                int rows = _filled[level];
                _filled[level] = 0;
                if (!Feed(level, _bands[level], rows))
                {
                    return false;
                }
            }
        }

        return true;
    }

    private bool Cascade(int level, byte[] band, int rows)
    {
        int next = level + 1;
        if (next >= _levels.Count)
        {
            return true;
        }

        var halved = BandHalver.Halve(
            band, _levels[level].Width, rows, _samples, _bands[next], _filled[next], _levels[next].Width);
        _filled[next] += halved;

        if (_filled[next] < TileSize)
        {
            return true;
        }

        // The whole buffer is fed to the next level and the count is reset, so a deeper level only
        // ever sees complete 256-row bands until Flush.
        int take = _filled[next];
        _filled[next] = 0;
        return Feed(next, _bands[next], take);
    }

    private static int ColumnsOf(int width) => (width - 1) / TileSize + 1;
}
