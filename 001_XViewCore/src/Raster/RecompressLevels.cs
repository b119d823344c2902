/*
 * Walks a TIFF's directories to decide whether and how it can be recompressed, and reads the
 * per-tile or per-strip raw sizes used for sampling. ReadSource classifies directory 0 and, for
 * the tile route, checks every following directory. Read collects all directory shapes and refuses
 * on the first one that fails. RecompressPreview then carries either a refusal reason or the full
 * estimate with its crops.
 */
using System.Runtime.CompilerServices;
using BitMiracle.LibTiff.Classic;
using XView.Core.Codecs;

namespace XView.Core.Raster;

/// 파일의 디렉터리들을 읽어 재압축 경로와 형식을 정한다.
internal static class RecompressLevels
{
    /// <summary>
    /// At most 64 directories are followed; any beyond that are neither checked nor collected.
    /// </summary>
    private const int MaxDirectories = 64;

    /// <summary>
    /// Runs TiffQuietErrorHandler.Install once, before this class first opens a file.
    /// </summary>
    static RecompressLevels() => TiffQuietErrorHandler.Install();

    public static RecompressRoute ReadSource(string path, out RecompressShape shape, out RecompressRefusal refusal)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        // shape stays default unless a route is returned without refusal.
        shape = default;
        using Tiff? tif = Tiff.Open(path, "r");
        if (tif is null || !tif.SetDirectory(0))
        {
            refusal = RecompressRefusal.Unreadable;
            return RecompressRoute.Refused;
        }
        RecompressShape first = RecompressShape.Read(tif);
        RecompressRoute route = RecompressPlan.Choose(in first, out refusal);
        if (route == RecompressRoute.Refused)
        {
            return route;
        }
        // A tiled file is accepted only if every directory passes Decide, while a strip file is
        // judged on directory 0 alone.
        if (route == RecompressRoute.Tiles)
        {
            refusal = Follow(tif, null);
            if (refusal != RecompressRefusal.None)
            {
                return RecompressRoute.Refused;
            }
        }
        shape = first;
        return route;
    }

    public static RecompressRefusal Read(string path, out IReadOnlyList<RecompressShape> shapes)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        shapes = Array.Empty<RecompressShape>();
        using Tiff? tif = Tiff.Open(path, "r");
        if (tif is null || !tif.SetDirectory(0))
        {
            return RecompressRefusal.Unreadable;
        }
        var found = new List<RecompressShape>();
        RecompressRefusal refusal = Follow(tif, found);
        if (refusal != RecompressRefusal.None)
        {
            return refusal;
        }
        shapes = found;
        return RecompressRefusal.None;
    }

    /// 현재 디렉터리부터 차례로 판정한다. 하나라도 거절되면 그 이유를 돌려준다.
    private static RecompressRefusal Follow(Tiff tif, List<RecompressShape>? found)
    {
        // Starts at the current directory, which callers set to 0; ReadDirectory moves to the next
        // directory and returns false at the end of the chain.
        for (int i = 0; i < MaxDirectories; i++)
        {
            RecompressShape shape = RecompressShape.Read(tif);
            RecompressRefusal refusal = RecompressPlan.Decide(in shape);
            if (refusal != RecompressRefusal.None)
            {
                return refusal;
            }
            // found is null when the caller only wants validation.
            found?.Add(shape);
            if (!tif.ReadDirectory())
            {
                break;
            }
        }
        return RecompressRefusal.None;
    }

    public static long[] ReadBlockBytes(Tiff tif, long tileCount)
    {
        ArgumentNullException.ThrowIfNull(tif);
        int tiles = Math.Max(0, tif.NumberOfTiles());
        // The length is the requested count clamped to the tiles the directory reports, and each
        // entry is a raw compressed size.
        var result = new long[(int)Math.Clamp(tileCount, 0, tiles)];
        for (int i = 0; i < result.Length; i++)
        {
            result[i] = tif.RawTileSize(i);
        }
        return result;
    }

    public static long[] ReadStripBytes(Tiff tif, int stripCount)
    {
        ArgumentNullException.ThrowIfNull(tif);
        int strips = Math.Max(0, tif.NumberOfStrips());
        var result = new long[Math.Clamp(stripCount, 0, strips)];
        for (int i = 0; i < result.Length; i++)
        {
            result[i] = tif.RawStripSize(i);
        }
        return result;
    }
}

public readonly record struct RecompressProgress(long TilesDone, long TilesTotal);

public sealed class RecompressPreview
{
    /// <summary>
    /// A refused preview keeps the property defaults: empty rows and crops, zero sizes and a factor
    /// of 1.
    /// </summary>
    private RecompressPreview(RecompressRefusal refusal) => Refusal = refusal;

    internal RecompressPreview(long sourceBytes, long tileCount, int directoryCount,
        int width, int height, bool hasAlpha,
        IReadOnlyList<RecompressEstimate> rows, int cropExtent, byte[] cropOriginal,
        IReadOnlyList<byte[]> crops, double workingSpaceFactor)
    {
        Refusal = RecompressRefusal.None;
        SourceBytes = sourceBytes;
        TileCount = tileCount;
        DirectoryCount = directoryCount;
        Width = width;
        Height = height;
        HasAlpha = hasAlpha;
        Rows = rows;
        CropExtent = cropExtent;
        CropOriginal = cropOriginal;
        Crops = crops;
        WorkingSpaceFactor = workingSpaceFactor;
    }

    /// <summary>
    /// Rejecting None means a refused preview never reports IsSuccess.
    /// </summary>
    public static RecompressPreview Refused(RecompressRefusal refusal)
    {
        if (refusal == RecompressRefusal.None)
        {
            throw new ArgumentOutOfRangeException(nameof(refusal), "거절 결과에 None 을 쓸 수 없다.");
        }
        return new RecompressPreview(refusal);
    }

    public RecompressRefusal Refusal { get; }
    public bool IsSuccess => Refusal == RecompressRefusal.None;

    public long SourceBytes { get; }
    public long TileCount { get; }
    public int DirectoryCount { get; }
    public int Width { get; }
    public int Height { get; }
    public bool HasAlpha { get; }

    public IReadOnlyList<RecompressEstimate> Rows { get; } = [];
    public int CropExtent { get; }
    public byte[] CropOriginal { get; } = [];
    public IReadOnlyList<byte[]> Crops { get; } = [];

    public double WorkingSpaceFactor { get; } = 1.0;
}
