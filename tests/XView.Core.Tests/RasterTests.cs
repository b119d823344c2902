/*
 * Builds small RGB TIFFs of a known pattern with LibTiff, then opens, reads and recompresses them
 * through the raster code and checks pixels, levels, errors and geo. Each test shares one
 * temporary folder and one 64 MiB buffer pool, and Dispose frees both. WriteSource picks tiles or
 * strips and adds a half-size directory only when tiled, so stripped files test levels made by row
 * skipping. AssertRegion re-derives each expected pixel from Pattern, scaled by the level's step,
 * and compares it with what the reader hands back.
 */
using BitMiracle.LibTiff.Classic;
using XView.Abstractions;
using XView.Core.Codecs;
using XView.Core.Geo;
using XView.Core.Memory;
using XView.Core.Raster;

namespace XView.Core.Tests;

public sealed partial class RasterTests : IDisposable
{
    private const int Width = 600;
    private const int Height = 400;

    /// <summary>
    /// Each test instance gets its own fresh folder, so tests do not see each other's files.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("xview-raster-").FullName;
    private readonly BufferPool _pool = new(64L * 1024 * 1024);

    public void Dispose()
    {
        _pool.Dispose();
        Directory.Delete(_folder, recursive: true);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Opens_tiled_and_stripped_tiff_and_reads_regions_at_two_levels(bool tiled)
    {
        // Only the tiled variant gets a reduced directory, so a stripped file's second level can
        // only come from row skipping.
        string path = WriteSource("source.tif", tiled, withGeo: false);

        RasterOpenResult opened = RasterReaderFactory.Open(path, new DecoderRegistry(), new RasterReadConcurrency(4, 0));
        Assert.True(opened.IsSuccess, opened.Detail);
        using IRasterReader reader = opened.Reader!;

        Assert.Equal(new PageDimensions(Width, Height), reader.FullSize);
        Assert.Equal(2, reader.Levels.Count);
        Assert.Equal(tiled ? RasterLevelOrigin.Directory : RasterLevelOrigin.RowSkip, reader.Levels.Levels[1].Origin);
        // Both variants expose a 300 x 200 second level, whichever way it is produced.
        Assert.Equal(new PageDimensions(Width / 2, Height / 2), reader.Levels.Levels[1].Size);

        // Regions that cross block edges, and the image's right and bottom edges.
        AssertRegion(reader, 0, new RasterRegion(250, 100, 350, 300), step: 1);
        // At level 1 this region ends at (300, 200), the level's own right and bottom edges.
        AssertRegion(reader, 1, new RasterRegion(100, 50, 200, 150), step: 2);

        // A progressive read hands over one half-read copy first, told apart by its zero block count.
        var previews = new PreviewList();
        // The sink takes ownership of the preview's pixels, so both the preview and the final
        // result are disposed here.
        RasterReadResult read = ((IProgressiveRasterReader)reader).ReadRegion(0, new RasterRegion(0, 0, Width, Height), _pool, previews, default);
        read.Pixels!.Dispose();
        RasterReadResult preview = Assert.Single(previews);
        Assert.Equal((0L, true), (preview.BlocksRead, read.BlocksRead > 0));
        preview.Pixels!.Dispose();

        // Only levels 0 and 1 exist, so index 2 is refused.
        Assert.Equal(RasterError.LevelOutOfRange, reader.ReadRegion(2, new RasterRegion(0, 0, 10, 10), _pool, default).Error);
        // 500 + 101 = 601 is one pixel past the width of 600, which is enough to be refused.
        Assert.Equal(RasterError.RegionOutOfRange, reader.ReadRegion(0, new RasterRegion(500, 0, 101, 10), _pool, default).Error);
    }

    [Fact]
    public void Recompresses_a_striped_geotiff_into_tiled_jpeg_and_deflate_pyramids_keeping_geo()
    {
        string source = WriteSource("strips.tif", tiled: false, withGeo: true);
        GeoReference geo = GeoTiffFile.Read(source);
        // The location of pixel (100, 200) in the source is the reference that each written copy
        // must reproduce.
        Assert.True(PixelGeoLocator.TryLocate(geo, 100, 200, out GeoPoint expected));

        RecompressPreview preview = RecompressEstimator.Estimate(source, 0.5, default);
        Assert.True(preview.IsSuccess);
        // The stripped source has a single directory, but the estimate reports 2, matching the two
        // directories the writer produces below.
        Assert.Equal((Width, Height, 2), (preview.Width, preview.Height, preview.DirectoryCount));
        // One row per ladder entry plus one more.
        Assert.Equal(RecompressQuality.Ladder.Length + 1, preview.Rows.Count);

        // Quality 80 should produce JPEG tiles and quality 0 Deflate tiles, as the compression
        // check below expects.
        foreach (int quality in new[] { 80, 0 })
        {
            string destination = Path.Combine(_folder, $"q{quality}.tif");
            var reports = new List<RecompressProgress>();
            BakeResult written = RecompressWriter.Write(source, destination, quality, in geo, new SyncProgress(reports), default);
            Assert.True(written.IsSuccess, written.Detail);
            Assert.Equal((Width, Height), (written.Width, written.Height));
            // 3 x 2 tiles at 1/1 and 2 x 1 at 1/2.
            Assert.Equal(new RecompressProgress(8, 8), reports[^1]);

            using (Tiff tif = Tiff.Open(destination, "r"))
            {
                Assert.Equal(2, tif.NumberOfDirectories());
                Assert.True(tif.IsTiled());
                Assert.Equal(256, tif.GetField(TiffTag.TILEWIDTH)[0].ToInt());
                // Only the first directory is counted: 600 by 400 in 256-pixel tiles gives 3 x 2.
                Assert.Equal(6, tif.NumberOfTiles());
                Assert.Equal(quality > 0 ? Compression.JPEG : Compression.ADOBE_DEFLATE,
                    (Compression)tif.GetField(TiffTag.COMPRESSION)[0].ToInt());
            }

            Assert.True(PixelGeoLocator.TryLocate(GeoTiffFile.Read(destination), 100, 200, out GeoPoint located));
            // Geo must survive to nine decimal places of latitude and longitude at the same pixel.
            Assert.Equal(expected.Latitude, located.Latitude, 9);
            Assert.Equal(expected.Longitude, located.Longitude, 9);

            using IRasterReader reader = RasterReaderFactory.Open(destination, new DecoderRegistry()).Reader!;
            Assert.Equal(RasterLevelOrigin.Directory, reader.Levels.Levels[1].Origin);
            // Deflate is lossless; JPEG stays close.
            AssertRegion(reader, 0, new RasterRegion(0, 0, Width, Height), step: 1, tolerance: quality > 0 ? 12 : 0);
        }

        // The tiled route keeps the file's directories and tile layout.
        string again = Path.Combine(_folder, "again.tif");
        // The lossless q0 output is already tiled with two directories, so this takes the route
        // that keeps that layout, and null progress is accepted.
        Assert.True(RecompressWriter.Write(Path.Combine(_folder, "q0.tif"), again, 70, in geo, null, default).IsSuccess);
        using (Tiff tif = Tiff.Open(again, "r"))
        {
            Assert.Equal(2, tif.NumberOfDirectories());
            Assert.Equal(Compression.JPEG, (Compression)tif.GetField(TiffTag.COMPRESSION)[0].ToInt());
        }

        Assert.Equal(geo, GeoTiffFile.Read(again));
    }

    [Fact]
    public void Recompress_refuses_what_it_cannot_write()
    {
        string path = Path.Combine(_folder, "gray.tif");
        using (Tiff tif = Tiff.Open(path, "w"))
        {
            // One 8-bit sample per pixel is a grey image, which the recompress path does not take.
            Describe(tif, 64, 64, samples: 1);
            tif.SetField(TiffTag.ROWSPERSTRIP, 64);
            tif.WriteEncodedStrip(0, new byte[64 * 64], 64 * 64);
        }

        Assert.Equal(RecompressRefusal.UnsupportedPixels, RecompressEstimator.Estimate(path, 0.5, default).Refusal);
        BakeResult result = RecompressWriter.Write(path, Path.Combine(_folder, "out.tif"), 80, GeoReference.None, null, default);
        Assert.Equal(BakeError.Unsupported, result.Error);
        // A refused write leaves no output file behind.
        Assert.False(File.Exists(Path.Combine(_folder, "out.tif")));
    }

    /// <summary>
    /// Each channel keeps only the low byte, so the pattern repeats every 256 pixels. For example,
    /// (300, 2) gives R 44, G 2 and B 2106 mod 256 = 58.
    /// </summary>
    private static (byte R, byte G, byte B) Pattern(int x, int y) => ((byte)x, (byte)y, (byte)(x * 7 + y * 3));

    private void AssertRegion(IRasterReader reader, int level, RasterRegion region, int step, int tolerance = 0)
    {
        // The read returns 4 bytes per pixel in B, G, R, A order, which is why blue is compared at
        // offset 0 and red at offset 2.
        RasterReadResult read = reader.ReadRegion(level, in region, _pool, default);
        Assert.True(read.IsSuccess, read.Detail);
        using PixelBuffer pixels = read.Pixels!;
        Assert.Equal((region.Width, region.Height), (pixels.Width, pixels.Height));

        long worst = 0;
        for (int y = 0; y < region.Height; y++)
        {
            Span<byte> row = pixels.RowSpan(y);
            for (int x = 0; x < region.Width; x++)
            {
                var (r, g, b) = Pattern((region.X + x) * step, (region.Y + y) * step);
                // worst is the largest per-pixel sum of the three channel differences, so a
                // tolerance of 0 demands an exact match.
                worst = Math.Max(worst, Math.Abs(row[x * 4] - b) + Math.Abs(row[x * 4 + 1] - g) + Math.Abs(row[x * 4 + 2] - r));
                // Every pixel must come back fully opaque.
                Assert.Equal(255, row[x * 4 + 3]);
            }
        }

        if (tolerance == 0)
        {
            Assert.Equal(0, worst);
        }
        else
        {
            // The pattern's blue channel is busy, so JPEG is judged on the mean, not the worst pixel.
            Assert.True(MeanError(pixels, region, step) < tolerance);
        }
    }

    /// <summary>
    /// Averages the R and G error over every pixel, so one noisy JPEG block cannot fail the check
    /// alone.
    /// </summary>
    private static double MeanError(PixelBuffer pixels, RasterRegion region, int step)
    {
        double sum = 0;
        for (int y = 0; y < region.Height; y++)
        {
            Span<byte> row = pixels.RowSpan(y);
            for (int x = 0; x < region.Width; x++)
            {
                var (r, g, _) = Pattern((region.X + x) * step, (region.Y + y) * step);
                sum += Math.Abs(row[x * 4 + 1] - g) + Math.Abs(row[x * 4 + 2] - r);
            }
        }

        // The result is per pixel, summed over two channels, not per channel.
        return sum / region.PixelCount;
    }

    /// <summary>An RGB TIFF of the pattern: 256-pixel tiles with a 1/2 reduced directory, or 16-row strips.</summary>
    private string WriteSource(string name, bool tiled, bool withGeo)
    {
        string path = Path.Combine(_folder, name);
        using Tiff tif = Tiff.Open(path, "w");
        // The full-size level is written at step 1. Geo goes only on this first directory.
        WriteLevel(tif, Width, Height, 1, tiled, withGeo);
        if (tiled)
        {
            // The first directory must be closed before the fields of the next one are set.
            tif.WriteDirectory();
            tif.SetField(TiffTag.SUBFILETYPE, FileType.REDUCEDIMAGE);
            // The reduced directory holds Pattern at even coordinates, which is what AssertRegion
            // expects with step 2.
            WriteLevel(tif, Width / 2, Height / 2, 2, tiled, withGeo: false);
        }

        return path;
    }

    private static void WriteLevel(Tiff tif, int width, int height, int step, bool tiled, bool withGeo)
    {
        Describe(tif, width, height, samples: 3);
        tif.SetField(TiffTag.COMPRESSION, Compression.ADOBE_DEFLATE);
        if (withGeo)
        {
            // WGS 84, 0.001 degree pixels, pixel (0, 0) at 10°E 50°N.
            tif.MergeFieldInfo(
            [
                new TiffFieldInfo((TiffTag)33550, -1, -1, TiffType.DOUBLE, FieldBit.Custom, true, true, "GeoPixelScale"),
                new TiffFieldInfo((TiffTag)33922, -1, -1, TiffType.DOUBLE, FieldBit.Custom, true, true, "GeoTiePoints"),
                new TiffFieldInfo((TiffTag)34735, -1, -1, TiffType.SHORT, FieldBit.Custom, true, true, "GeoKeyDirectory"),
            ], 3);
            tif.SetField((TiffTag)33550, 3, new[] { 0.001, 0.001, 0 });
            tif.SetField((TiffTag)33922, 6, new[] { 0, 0, 0, 10.0, 50.0, 0 });
            tif.SetField((TiffTag)34735, 12, new short[] { 1, 1, 0, 2, 1024, 0, 1, 2, 2048, 0, 1, 4326 });
        }

        // A strip spans the full width and 16 rows, so 400 rows make 25 strips that all fill up.
        int blockWidth = tiled ? 256 : width;
        int blockHeight = tiled ? 256 : 16;
        if (tiled)
        {
            tif.SetField(TiffTag.TILEWIDTH, blockWidth);
            tif.SetField(TiffTag.TILELENGTH, blockHeight);
        }
        else
        {
            tif.SetField(TiffTag.ROWSPERSTRIP, blockHeight);
        }

        var block = new byte[blockWidth * blockHeight * 3];
        // index counts blocks across and then down, the order in which TIFF numbers both tiles and
        // strips.
        for (int top = 0, index = 0; top < height; top += blockHeight)
        {
            for (int left = 0; left < width; left += blockWidth, index++)
            {
                for (int y = 0; y < blockHeight; y++)
                {
                    for (int x = 0; x < blockWidth; x++)
                    {
                        var (r, g, b) = Pattern((left + x) * step, (top + y) * step);
                        int at = (y * blockWidth + x) * 3;
                        (block[at], block[at + 1], block[at + 2]) = (r, g, b);
                    }
                }

                // Only strips can be short at the bottom. Tiles are always written whole, with
                // pattern values that run past the image edge.
                int rows = Math.Min(blockHeight, height - top);
                if (tiled)
                {
                    tif.WriteEncodedTile(index, block, block.Length);
                }
                else
                {
                    // The byte count is cut to the rows that exist, so no strip runs past the
                    // image height.
                    tif.WriteEncodedStrip(index, block, blockWidth * rows * 3);
                }
            }
        }
    }

    private static void Describe(Tiff tif, int width, int height, int samples)
    {
        tif.SetField(TiffTag.IMAGEWIDTH, width);
        tif.SetField(TiffTag.IMAGELENGTH, height);
        tif.SetField(TiffTag.BITSPERSAMPLE, 8);
        tif.SetField(TiffTag.SAMPLESPERPIXEL, samples);
        tif.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
        // One sample is written as grey, and anything else as RGB.
        tif.SetField(TiffTag.PHOTOMETRIC, samples == 1 ? Photometric.MINISBLACK : Photometric.RGB);
    }

    private sealed class PreviewList : List<RasterReadResult>, IRasterPreviewSink
    {
        /// <summary>
        /// Only the owned result is kept. The decode details are ignored.
        /// </summary>
        public void Publish(in RasterReadResult ownedPreview, in DecodePreview preview) => Add(ownedPreview);
    }

    /// <summary>Progress&lt;T&gt; posts to the thread pool; the test needs the reports in order, at once.</summary>
    private sealed class SyncProgress(List<RecompressProgress> reports) : IProgress<RecompressProgress>
    {
        public void Report(RecompressProgress value) => reports.Add(value);
    }
}
