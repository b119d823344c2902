/*
 * Bakes a JPEG and a tiled TIFF through RasterBakeSource into TIFF files, then reopens each result
 * with RasterReaderFactory to check its levels, pixels and geo reference. The folder, pool,
 * Pattern and AssertRegion come from the other half of RasterTests. RowProgress keeps only the
 * latest report, so the test can see that the bake reached its last row.
 */
using SkiaSharp;
using XView.Core.Codecs;
using XView.Core.Geo;
using XView.Core.Raster;

namespace XView.Core.Tests;

public sealed partial class RasterTests
{
    [Fact]
    public void Bakes_a_jpeg_into_a_tiled_pyramid_that_reopens_with_its_geo()
    {
        // Skia decodes JPEG by scanlines; it refuses that for PNG, so a PNG is not band-decoded.
        string jpeg = Path.Combine(_folder, "picture.jpg");
        // Every pixel holds Pattern(x, y), so the reopened file can be checked against the same
        // function with no stored copy.
        using (var bitmap = new SKBitmap(Width, Height))
        {
            for (int y = 0; y < Height; y++)
            {
                for (int x = 0; x < Width; x++)
                {
                    var (r, g, b) = Pattern(x, y);
                    bitmap.SetPixel(x, y, new SKColor(r, g, b));
                }
            }

            using SKData encoded = bitmap.Encode(SKEncodedImageFormat.Jpeg, 100);
            // Even at quality 100 JPEG is lossy, which is why the regions below are checked with a
            // tolerance of 12.
            File.WriteAllBytes(jpeg, encoded.ToArray());
        }

        string baked = Path.Combine(_folder, "baked.tif");
        var geo = GeoReference.FromScaleAndTiePoint(0.001, 0.001, 0, 0, 10, 50, GeoCrs.Wgs84, true);
        var progress = new RowProgress();
        BakeResult result = RasterBakeSource.Bake(jpeg, new SkiaDecoder(), in geo, baked, _pool, progress, default);
        Assert.True(result.IsSuccess, result.Detail);
        // The last report must read 400 of 400 rows, which shows the bake counted every source
        // row.
        Assert.Equal((Height, Height), progress.Last);
        Assert.Equal(geo, GeoTiffFile.Read(baked));

        using IRasterReader reader = RasterReaderFactory.Open(baked, new DecoderRegistry()).Reader!;
        Assert.Equal(2, reader.Levels.Count);
        // Both levels are real directories in the baked file, so the bake writes its own half-size
        // level instead of leaving it to row skipping.
        Assert.All(reader.Levels.Levels, level => Assert.Equal(RasterLevelOrigin.Directory, level.Origin));
        AssertRegion(reader, 0, new RasterRegion(0, 0, Width, Height), step: 1, tolerance: 12);
        // Level 1 pixel (x, y) is compared with Pattern(2x, 2y), so (150, 100) must match the
        // source at (300, 200).
        AssertRegion(reader, 1, new RasterRegion(0, 0, Width / 2, Height / 2), step: 2, tolerance: 12);
    }

    [Fact]
    public void Bakes_a_tiled_tiff_which_has_no_scanlines_to_band()
    {
        // The source has no geo, so GeoReference.None goes in and only level 0 is checked.
        string tiled = WriteSource("tiled.tif", tiled: true, withGeo: false);
        string baked = Path.Combine(_folder, "baked.tif");
        BakeResult result = RasterBakeSource.Bake(tiled, new TiffDecoder(), GeoReference.None, baked, _pool, new RowProgress(), default);
        Assert.True(result.IsSuccess, result.Detail);

        using IRasterReader reader = RasterReaderFactory.Open(baked, new DecoderRegistry()).Reader!;
        AssertRegion(reader, 0, new RasterRegion(0, 0, Width, Height), step: 1, tolerance: 12);
    }

    private sealed class RowProgress : IBakeProgress
    {
        public (int Done, int Total) Last { get; private set; }

        public void Report(int rowsDone, int rowsTotal) => Last = (rowsDone, rowsTotal);
    }
}
