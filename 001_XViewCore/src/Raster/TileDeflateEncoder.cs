using System.IO.Compression;

namespace XView.Core.Raster;

/// <summary>
/// 칸 하나를 TIFF 의 Deflate(압축 8)가 저장하는 그대로 — zlib 머리와 Adler-32 를 붙인 스트림으로 — 압축한다.
/// </summary>
internal static class TileDeflateEncoder
{
    /// <summary>
    /// <paramref name="tile"/> 의 앞 size·size·samples 바이트를 압축한다. 칸이 그보다 짧으면 null.
    /// </summary>
    public static byte[]? Encode(byte[] tile, int size, int samples)
    {
        ArgumentNullException.ThrowIfNull(tile);

        int length = size * size * samples;
        if (length <= 0 || tile.Length < length)
        {
            return null;
        }

        var output = new MemoryStream(length / 2);
        // Optimal is zlib's level 6, the level libtiff writes Deflate tiles with by default.
        using (var zlib = new ZLibStream(output, CompressionLevel.Optimal, leaveOpen: true))
        {
            zlib.Write(tile, 0, length);
        }

        return output.ToArray();
    }
}
