/*
 * Tests the PNG, Skia and TIFF decoders as the App registers them. Small images are built in
 * memory with SkiaSharp and LibTiff, decoded into buffers from one pooled allocator, and compared
 * pixel by pixel with premultiplied BGRA. Rgba produces the straight RGBA source ramp, and
 * Expected computes the matching premultiplied BGRA, so each test only chooses the alpha and the
 * tolerance. Further tests cover band decoding against a whole decode, decoding with a cancellable
 * token, progressive previews, WebP sizing from a header alone, and truncated input reported as
 * Corrupt.
 */
using BitMiracle.LibTiff.Classic;
using SkiaSharp;
using XView.Abstractions;
using XView.Core.Codecs;
using XView.Core.Memory;

namespace XView.Core.Tests;

public sealed class CodecsTests : IDisposable
{
    /// <summary>
    /// These sizes keep the ramps within a byte: red reaches 40*5 = 200 and green reaches 60*3 =
    /// 180.
    /// </summary>
    private const int Width = 6;
    private const int Height = 4;

    /// <summary>
    /// A 64 MiB budget shared by every decode within one test, released in Dispose.
    /// </summary>
    private readonly BufferPool _pool = new(64L * 1024 * 1024);

    public void Dispose() => _pool.Dispose();

    /// <summary>The decoders and priorities the App registers (AppServices).</summary>
    private static DecoderRegistry Registry()
    {
        // The same decoders and priorities as the App, so Resolve picks the decoder the App would
        // pick.
        var decoders = new DecoderRegistry();
        decoders.Register(new PngDecoder(), priority: 110);
        decoders.Register(new SkiaDecoder(), priority: 100);
        decoders.Register(new TiffDecoder(), priority: 90);
        return decoders;
    }

    /// <summary>Straight RGBA, row by row: red ramps with x, green with y, blue 50.</summary>
    private static byte[] Rgba(int width, int height, byte alpha)
    {
        // Four bytes per pixel, row-major: index i is x = i % width, y = i / width. For example, i
        // = 9 at width 6 is (3, 1), which gives (120, 60, 50, alpha).
        var rgba = new byte[width * height * 4];
        for (int i = 0; i < width * height; i++)
        {
            new[] { (byte)(40 * (i % width)), (byte)(60 * (i / width)), (byte)50, alpha }.CopyTo(rgba, i * 4);
        }

        return rgba;
    }

    /// <summary>Premultiplied BGRA of <see cref="Rgba"/> at (x, y).</summary>
    private static byte[] Expected(int x, int y, byte alpha)
        => [.. new[] { 50, 60 * y, 40 * x }.Select(c => (byte)((c * alpha + 127) / 255)), alpha];

    private static byte[] Skia(SKEncodedImageFormat format, byte alpha, int width = Width, int height = Height,
        byte[]? rgba = null, bool lossy = false)
    {
        // Unpremultiplied RGBA, so the encoder receives exactly the straight bytes that Rgba
        // produced.
        using var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Unpremul));
        (rgba ?? Rgba(width, height, alpha)).CopyTo(bitmap.GetPixelSpan());
        using SKPixmap pixels = bitmap.PeekPixels();
        using SKData data = (format switch
        {
            SKEncodedImageFormat.Webp => pixels.Encode(new SKWebpEncoderOptions(
                lossy ? SKWebpEncoderCompression.Lossy : SKWebpEncoderCompression.Lossless, 100)),
            // 4:4:4 keeps the colours of a 6x4 ramp close enough to compare.
            SKEncodedImageFormat.Jpeg => pixels.Encode(new SKJpegEncoderOptions(100, SKJpegEncoderDownsample.Downsample444,
                SKJpegEncoderAlphaOption.Ignore)),
            _ => pixels.Encode(format, 100),
        })!;
        return data.ToArray();
    }

    /// <summary>An LZW RGBA TIFF with alpha 128, striped (3 rows a strip) or in one 16x16 tile.</summary>
    private static byte[] Tiff(ExtraSample alpha, bool tiled = false)
    {
        // Read after the using block closes the Tiff, so the bytes include everything it wrote on
        // close.
        var stream = new MemoryStream();
        using (var tiff = BitMiracle.LibTiff.Classic.Tiff.ClientOpen("t", "w", stream, new TiffStream()))
        {
            tiff.SetField(TiffTag.IMAGEWIDTH, Width);
            tiff.SetField(TiffTag.IMAGELENGTH, Height);
            tiff.SetField(TiffTag.SAMPLESPERPIXEL, 4);
            tiff.SetField(TiffTag.BITSPERSAMPLE, 8);
            tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.RGB);
            tiff.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
            tiff.SetField(TiffTag.COMPRESSION, Compression.LZW);
            // One extra sample, the alpha; the tests vary its kind between associated and
            // unassociated.
            tiff.SetField(TiffTag.EXTRASAMPLES, 1, new[] { (short)alpha });
            // The alpha is 128 whichever kind is declared.
            byte[] rgba = Rgba(Width, Height, 128);
            if (tiled)
            {
                tiff.SetField(TiffTag.TILEWIDTH, 16);
                tiff.SetField(TiffTag.TILELENGTH, 16);
                // The 16x16 tile is larger than the 6x4 image; each 24-byte image row lands at the
                // start of a 64-byte tile row, and the rest stays zero.
                var tile = new byte[16 * 16 * 4];
                for (int y = 0; y < Height; y++)
                {
                    Array.Copy(rgba, y * Width * 4, tile, y * 16 * 4, Width * 4);
                }

                tiff.WriteEncodedTile(0, tile, tile.Length);
            }
            else
            {
                // Three rows per strip over four rows gives two strips, the second holding one
                // row.
                tiff.SetField(TiffTag.ROWSPERSTRIP, 3);
                for (int y = 0; y < Height; y++)
                {
                    tiff.WriteScanline(rgba[(y * Width * 4)..((y + 1) * Width * 4)], y);
                }
            }
        }

        return stream.ToArray();
    }

    private DecodeResult Decode(IImageDecoder decoder, byte[] data, CancellationToken ct = default)
    {
        // Decode needs the plan, so TryPlan must succeed first.
        Assert.True(decoder.TryPlan(data, new DecodeRequest(0, 0), out DecodePlan plan));
        return decoder.Decode(data, plan, _pool, ct);
    }

    private static void AssertPixel(byte[] expected, PixelBuffer buffer, int x, int y, int tolerance = 1)
    {
        // The four bytes at x in row y, in the buffer's stored BGRA order.
        byte[] actual = buffer.RowSpan(y).Slice(x * 4, 4).ToArray();
        // Each channel may differ by at most the tolerance.
        Assert.True(expected.Zip(actual).All(p => Math.Abs(p.First - p.Second) <= tolerance),
            $"({x},{y}): expected {string.Join(",", expected)}, got {string.Join(",", actual)}");
    }

    [Theory]
    [InlineData("jpeg")]
    [InlineData("png")]
    [InlineData("webp")]
    [InlineData("tiff")]
    public void DecodesPageThroughRegistry(string format)
    {
        // JPEG carries no alpha, so it is opaque; the other formats use 128 to exercise
        // premultiplication and HasAlpha.
        byte alpha = format == "jpeg" ? (byte)255 : (byte)128;
        byte[] data = format switch
        {
            "jpeg" => Skia(SKEncodedImageFormat.Jpeg, alpha),
            "png" => Skia(SKEncodedImageFormat.Png, alpha),
            "webp" => Skia(SKEncodedImageFormat.Webp, alpha),
            _ => Tiff(ExtraSample.UNASSALPHA),
        };

        // The page pipeline offers the first 64 bytes (PageDecodeStage).
        IImageDecoder decoder = Registry().Resolve(data.AsSpan(0, 64))!;
        Assert.True(decoder.TryReadInfo(data, out ImageInfo info));
        Assert.Equal(new PageDimensions(Width, Height), info.Size);
        // HasAlpha must be true exactly when the source alpha was 128.
        Assert.Equal(alpha != 255, info.HasAlpha);

        DecodeResult result = Decode(decoder, data);
        Assert.True(result.IsSuccess, $"{decoder.Name}: {result.Error} {result.Detail}");
        using PixelBuffer buffer = result.Buffer!;
        Assert.Equal((Width, Height), (buffer.Width, buffer.Height));
        // JPEG is lossy, hence tolerance 8. At alpha 128, pixel (5, 3) expects B (50*128+127)/255
        // = 25, G 90, R 100, A 128.
        AssertPixel(Expected(5, 3, alpha), buffer, 5, 3, format == "jpeg" ? 8 : 1);
        AssertPixel(Expected(1, 0, alpha), buffer, 1, 0, format == "jpeg" ? 8 : 1);
    }

    [Theory]
    [InlineData(false, ExtraSample.ASSOCALPHA)]
    [InlineData(true, ExtraSample.UNASSALPHA)]
    [InlineData(true, ExtraSample.ASSOCALPHA)]
    public void TiffStraightAlphaIsPremultipliedAndAssociatedKept(bool tiled, ExtraSample kind)
    {
        // The decoder is called directly, without the registry.
        DecodeResult result = Decode(new TiffDecoder(), Tiff(kind, tiled));
        using PixelBuffer buffer = result.Buffer!;
        // Associated alpha means the stored colour is already premultiplied: it passes unchanged.
        byte[] expected = kind == ExtraSample.UNASSALPHA ? Expected(5, 3, 128) : [.. Expected(5, 3, 255)[..3], 128];
        // At the default tolerance of 1, an associated TIFF must give back [50, 180, 200, 128]
        // unscaled.
        AssertPixel(expected, buffer, 5, 3);
    }

    private sealed class BandSink : IImageBandSink
    {
        /// <summary>
        /// Copies each band with its top row so it can be compared with the whole decode after
        /// DecodeAllBands returns.
        /// </summary>
        public readonly List<(int Top, byte[] Pixels)> Bands = [];

        public bool Write(PixelBuffer band, int top)
        {
            Bands.Add((top, band.AsSpan().ToArray()));
            return true;
        }
    }

    [Theory]
    [InlineData("jpeg")]
    [InlineData("tiff")]
    public void BandsMatchTheWholeDecode(string format)
    {
        // Covers band decoding through both SkiaDecoder (JPEG) and TiffDecoder.
        byte[] data = format == "jpeg" ? Skia(SKEncodedImageFormat.Jpeg, 255) : Tiff(ExtraSample.ASSOCALPHA);
        IBandImageDecoder bands = format == "jpeg" ? new SkiaDecoder() : new TiffDecoder();
        var decoder = (IImageDecoder)bands;
        Assert.True(bands.SupportsBands(data));
        Assert.True(decoder.TryPlan(data, new DecodeRequest(0, 0), out DecodePlan plan));
        using PixelBuffer whole = decoder.Decode(data, plan, _pool, default).Buffer!;

        // The assertions below show the request as x 2, y 1, 3 wide and 2 high.
        DecodeResult band = bands.DecodeBand(data, plan, new BandRequest(2, 1, 3, 2), _pool, default);
        Assert.True(band.IsSuccess, $"{band.Error} {band.Detail}");
        using (PixelBuffer buffer = band.Buffer!)
        {
            Assert.Equal((3, 2), (buffer.Width, buffer.Height));
            for (int y = 0; y < 2; y++)
            {
                // Band row y must equal columns 2..4 of whole row 1+y: 12 bytes starting at byte
                // 8.
                Assert.Equal(whole.RowSpan(1 + y).Slice(2 * 4, 3 * 4).ToArray(), buffer.RowSpan(y).ToArray());
            }
        }

        // Three-row bands over four rows: the second band holds one real row at its top.
        var sink = new BandSink();
        // Band height 3 over 4 rows.
        Assert.Equal(DecodeError.None, bands.DecodeAllBands(data, plan, 3, _pool, sink, default));
        Assert.Equal([0, 3], sink.Bands.Select(b => b.Top));
        // The first band is rows 0..2 of the whole image: 72 bytes.
        Assert.Equal(whole.AsSpan()[..(3 * Width * 4)].ToArray(), sink.Bands[0].Pixels);
        // Only the second band's first row is an image row, so only that row is compared.
        Assert.Equal(whole.RowSpan(3).ToArray(), sink.Bands[1].Pixels[..(Width * 4)]);
    }

    [Fact]
    public void SkiaChunkedDecodeMatchesOneShotAndStopsOnTruncatedInput()
    {
        // Noise does not compress, so the PNG is far larger than the first 64 KiB window.
        var noise = new byte[300 * 300 * 4];
        // A fixed seed makes the noise, and so the PNG, the same on every run.
        new Random(1).NextBytes(noise);
        byte[] png = Skia(SKEncodedImageFormat.Png, 255, 300, 300, noise);
        var skia = new SkiaDecoder();
        // The second decode differs only in carrying a cancellable token; its pixels must match
        // the first byte for byte.
        using var cancellable = new CancellationTokenSource();

        using PixelBuffer oneShot = Decode(skia, png).Buffer!;
        using PixelBuffer chunked = Decode(skia, png, cancellable.Token).Buffer!;
        Assert.True(oneShot.AsSpan().SequenceEqual(chunked.AsSpan()));

        // The plan is made from the full data, then only the first half is decoded, which must
        // fail as Corrupt.
        Assert.True(skia.TryPlan(png, new DecodeRequest(0, 0), out DecodePlan plan));
        Assert.Equal(DecodeError.Corrupt, skia.Decode(png.AsSpan(0, png.Length / 2), plan, _pool, cancellable.Token).Error);
    }

    private sealed class PreviewSink : IDecodePreviewSink
    {
        public readonly List<(int Width, int Height)> Previews = [];

        public void Publish(PixelBuffer ownedPreview, in DecodePreview preview)
        {
            Previews.Add((ownedPreview.Width, ownedPreview.Height));
            // Publish hands ownership of the buffer to the sink, so the sink disposes it after
            // recording its size.
            ownedPreview.Dispose();
        }
    }

    [Fact]
    public void ProgressiveJpegPublishesItsFirstScanBeforeTheFullDecode()
    {
        // Data/progressive.jpg: a 64x48 Skia JPEG made progressive with jpegtran (Skia writes baseline only).
        byte[] jpeg = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Data", "progressive.jpg"));
        // minPixelsForPreview 0 lets even a 64x48 image publish a preview.
        var skia = new SkiaDecoder(minPixelsForPreview: 0);
        Assert.True(skia.TryPlan(jpeg, new DecodeRequest(0, 0), out DecodePlan plan));
        var sink = new PreviewSink();
        using PixelBuffer full = skia.DecodeProgressive(jpeg, plan, _pool, sink, default).Buffer!;
        // Exactly one preview, at the image's full size.
        Assert.Equal([(64, 48)], sink.Previews);
    }

    [Fact]
    public void WebPSizeComesFromTheCanvasHeaderWhenSkiaCannotOpenIt()
    {
        // Lossy with alpha is written as VP8X; 40 bytes hold its header but no frame.
        byte[] webp = Skia(SKEncodedImageFormat.Webp, 128, lossy: true);
        // Only the first 40 bytes are offered, yet both the size and the alpha must be read.
        Assert.True(new SkiaDecoder().TryReadInfo(webp.AsSpan(0, 40), out ImageInfo info));
        Assert.Equal((new PageDimensions(Width, Height), true), (info.Size, info.HasAlpha));
    }

    [Theory]
    [InlineData("jpeg")]
    [InlineData("tiff")]
    public void TruncatedDataFailsAsCorrupt(string format)
    {
        byte[] data = format == "jpeg" ? Skia(SKEncodedImageFormat.Jpeg, 255) : Tiff(ExtraSample.UNASSALPHA);
        IImageDecoder decoder = Registry().Resolve(data.AsSpan(0, 64))!;
        Assert.True(decoder.TryPlan(data, new DecodeRequest(0, 0), out DecodePlan plan));
        // The plan comes from the full data; decoding half of the bytes must report Corrupt.
        Assert.Equal(DecodeError.Corrupt, decoder.Decode(data.AsSpan(0, data.Length / 2), plan, _pool, default).Error);
    }
}
