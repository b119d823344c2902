namespace XView.Core.Raster;

/// <summary>
/// 띠에서 칸 하나를 잘라 정사각 칸(<c>tileSize</c>)에 채운다. 띠는 가로가 사진
/// 그대로여서 한 줄의 바이트가 칸 안에서 이어지지 않으니, 줄마다 칸 폭만큼 옮긴다.
///
/// 표본 수가 같으면 줄을 통째로 복사하고, 다르면 앞의 세 표본만 옮긴다.
/// 칸 너비 밖의 가장자리는 <see cref="TileEdgeExtender"/>가 채운다.
/// </summary>
internal static class BandTilePacker
{
    public static void Pack(byte[] band, int bandWidth, int inSamples,
        int left, int top, int rows,
        int tileSize, int outSamples, byte[] tile)
    {
        ArgumentNullException.ThrowIfNull(band);
        ArgumentNullException.ThrowIfNull(tile);

        // Columns past the band's right edge get zero width, and the tile never takes more than
        // tileSize columns, so a tile hanging off the image edge copies only the real pixels.
        int tileW = Math.Clamp(bandWidth - left, 0, tileSize);
        int bandStride = bandWidth * inSamples;
        int tileStride = tileSize * outSamples;

        for (int y = 0; y < rows; y++)
        {
            int source = (top + y) * bandStride + left * inSamples;
            int destination = y * tileStride;
            if (inSamples == outSamples)
            {
                // With equal sample counts, one row of tileW pixels is contiguous in both band and
                // tile, so a single copy is enough.
                Array.Copy(band, source, tile, destination, tileW * inSamples);
            }
            else
            {
                // With different counts only the first three samples are moved, so any fourth
                // output sample is left as the tile already holds it.
                for (int x = 0; x < tileW; x++)
                {
                    int sourceAt = source + x * inSamples;
                    int destinationAt = destination + x * outSamples;
                    tile[destinationAt] = band[sourceAt];
                    tile[destinationAt + 1] = band[sourceAt + 1];
                    tile[destinationAt + 2] = band[sourceAt + 2];
                }
            }
        }

        // Padding runs after the copy because it reads the last real column and row that were just
        // written.
        TileEdgeExtender.Extend(tile.AsSpan(), tileW, rows, tileSize, outSamples);
    }
}
