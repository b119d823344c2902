using System.Globalization;

namespace XView.Core.Raster;

/// <summary>
/// 타일로 만들어지는 페이지의 조각을 잠시 둘 자리 — 조각은 파일에,
/// 자리의 표만 메모리에 둔다.
/// </summary>
/// <remarks>
/// 파일을 <b>자리별로 나누지 않고</b> 한 줄로 두고, 자리마다 <b>파일 위치와 크기</b>만 표에 적는다.
/// 조각의 크기는 <b>가변</b>이다.
/// </remarks>
internal sealed class TileSpill : IDisposable
{
    private readonly string _path;
    private readonly FileStream _file;
    private readonly List<(long Offset, int Size)>[] _slots;
    private long _at;
    private bool _disposed;

    public TileSpill(string neighbour, int levels)
    {
        ArgumentException.ThrowIfNullOrEmpty(neighbour);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(levels);

        // The process id and a GUID make the name unique, and CreateNew throws rather than reuse
        // an existing file.
        _path = string.Create(CultureInfo.InvariantCulture, $"{neighbour}.{Environment.ProcessId}-{Guid.NewGuid():N}.spill");

        _file = new FileStream(_path, FileMode.CreateNew, FileAccess.ReadWrite,
            FileShare.None, bufferSize: 1024 * 1024, FileOptions.SequentialScan);

        _slots = new List<(long, int)>[levels];
        for (var i = 0; i < levels; i++) _slots[i] = new List<(long, int)>();
    }

    /// <summary>조각을 끝에 붙인다 — 그때 <b>표에 적은 자리</b>가 그 조각의 위치다(<see cref="Read"/>).</summary>
    public void Add(int level, byte[] piece)
    {
        ArgumentNullException.ThrowIfNull(piece);
        // Position is set explicitly because Read moves the stream; without this an Add after a
        // Read would overwrite earlier pieces.
        _file.Position = _at;
        _file.Write(piece, 0, piece.Length);
        // The offset and length recorded here are the only record of where a piece lives, since
        // pieces differ in size.
        _slots[level].Add((_at, piece.Length));
        _at += piece.Length;
    }

    /// <summary>자리에 적힌 조각 수.</summary>
    public int Count(int level) => _slots[level].Count;

    /// <summary>
    /// 자리에 적힌 조각을 되읽는다 — 표에 적어 둔 <b>위치에서</b> 표에 적어 둔 <b>길이만큼</b>이다.
    /// 조각의 크기는 자리마다 <b>같지 않으므로</b> 크기는 표에 적은 그것으로만 안다.
    /// </summary>
    public byte[] Read(int level, int index)
    {
        var (offset, size) = _slots[level][index];
        var piece = new byte[size];
        _file.Position = offset;
        // ReadExactly throws if the file holds fewer than size bytes, so a piece is never returned
        // truncated.
        _file.ReadExactly(piece, 0, size);
        return piece;
    }

    public void Flush()
    {
        _file.Flush();
    }

    public void Dispose()
    {
        // Dispose is idempotent; the second call neither disposes nor deletes again.
        if (_disposed) return;
        _disposed = true;
        _file.Dispose();
        try
        {
            // Delete failures are swallowed so that Dispose never throws; a locked or read-only
            // spill file is left on disk.
            File.Delete(_path);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
