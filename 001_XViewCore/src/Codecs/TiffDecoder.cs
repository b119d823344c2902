using System.Runtime.InteropServices;
using BitMiracle.LibTiff.Classic;
using XView.Abstractions;

namespace XView.Core.Codecs;

/// <summary>
/// LibTiff.NET 으로 TIFF 의 첫 페이지를 <see cref="PixelFormat.Bgra32Premul"/> 로 푼다.
/// 8비트 RGB(A)·회색(+알파) 스트립은 행 단위로 읽어 띠 디코딩과 중간 취소를 받고, 알파는
/// <see cref="TiffAlphaKind"/> 에 따라 곱해 둔다. 그 밖의 형태(팔레트, YCbCr, CMYK, 16비트, 타일 등)는
/// libtiff 의 RGBA 변환에 맡긴다. 방향 태그는 적용하지 않고 계획에 실어 보낸다.
/// </summary>
public sealed class TiffDecoder : IImageDecoder, IBandImageDecoder
{
    /// <summary>Rows decoded between two looks at the cancellation token.</summary>
    private const int RowsPerCheck = 64;

    private static readonly DecoderCapabilities Caps = new(ScaleSupport.None, false, DecodeCancellation.Scanline, false);

    public TiffDecoder() => TiffQuietErrorHandler.Install();

    public string Name => "TIFF(LibTiff)";

    public DecoderCapabilities Capabilities => Caps;

    public bool CanDecode(ReadOnlySpan<byte> header) => ImageSignature.Identify(header) == ImageFormatHint.Tiff;

    public bool TryReadInfo(ReadOnlySpan<byte> data, out ImageInfo info)
    {
        Shape? shape = WithTiff(data, null, static tiff => Shape.Read(tiff));
        info = shape is { } s
            ? new ImageInfo(s.Size, s.Alpha != TiffAlphaKind.None, ImageFormatHint.Tiff, s.Orientation, 1)
            : default;
        return shape is not null;
    }

    public bool TryPlan(ReadOnlySpan<byte> data, in DecodeRequest request, out DecodePlan plan)
    {
        plan = default;
        if (request.Format != PixelFormat.Bgra32Premul || request.FrameIndex != 0)
        {
            return false;
        }

        if (WithTiff(data, null, static tiff => Shape.Read(tiff)) is not { } shape
            || (request.MaxOutputBytes > 0 && shape.Size.ByteLength > request.MaxOutputBytes))
        {
            return false;
        }

        // libtiff does not scale, so every request is planned at the source size.
        plan = new DecodePlan(shape.Size, shape.Size, ScaleFactor.One, shape.Alpha == TiffAlphaKind.None,
            shape.Orientation, shape.ByRows ? DecodeCancellation.Scanline : DecodeCancellation.None, 1);
        return true;
    }

    public DecodeResult Decode(ReadOnlySpan<byte> data, in DecodePlan plan, IBufferPool pool, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(pool);
        if (ct.IsCancellationRequested)
        {
            return DecodeResult.Fail(DecodeError.Canceled, "진입 전 취소");
        }

        DecodePlan planned = plan;
        return WithTiff(data, Unreadable, tiff =>
        {
            if (Shape.Read(tiff) is not { } shape || shape.Size != planned.SourceSize || planned.OutputSize != planned.SourceSize)
            {
                return DecodeResult.Fail(DecodeError.Unsupported, "계획이 이 데이터의 것이 아니다");
            }

            return RentAndFill(pool, shape.Size.Width, shape.Size.Height, planned, buffer => shape.ByRows
                ? FillRows(tiff, shape, 0, 0, buffer, ct)
                : FillRgba(tiff, shape, buffer));
        });
    }

    public bool SupportsBands(ReadOnlySpan<byte> data) => WithTiff(data, null, static tiff => Shape.Read(tiff))?.ByRows == true;

    public DecodeResult DecodeBand(ReadOnlySpan<byte> data, in DecodePlan plan, in BandRequest band, IBufferPool pool,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(pool);
        if (ct.IsCancellationRequested)
        {
            return DecodeResult.Fail(DecodeError.Canceled, "진입 전 취소");
        }

        if (!band.IsWithin(plan.SourceSize) || plan.OutputSize != plan.SourceSize)
        {
            return DecodeResult.Fail(DecodeError.Unsupported, $"띠 {band} 가 {plan.SourceSize} 밖이거나 1/1 계획이 아니다");
        }

        DecodePlan planned = plan;
        BandRequest request = band;
        return WithTiff(data, Unreadable, tiff =>
        {
            if (Shape.Read(tiff) is not { ByRows: true } shape || shape.Size != planned.SourceSize)
            {
                return DecodeResult.Fail(DecodeError.Unsupported, "행 단위로 읽을 수 없는 TIFF 다");
            }

            // 버퍼는 띠 크기이므로 계획의 출력 크기도 띠에 맞춘다.
            DecodePlan banded = planned with { OutputSize = new PageDimensions(request.Width, request.Height) };
            return RentAndFill(pool, request.Width, request.Height, banded,
                buffer => FillRows(tiff, shape, request.Top, request.Left, buffer, ct));
        });
    }

    public DecodeError DecodeAllBands(ReadOnlySpan<byte> data, in DecodePlan plan, int rowsPerBand, IBufferPool pool,
        IImageBandSink sink, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(pool);
        ArgumentNullException.ThrowIfNull(sink);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(rowsPerBand);
        if (ct.IsCancellationRequested)
        {
            return DecodeError.Canceled;
        }

        DecodePlan planned = plan;
        return WithTiff(data, DecodeError.Corrupt, tiff =>
        {
            // A tiled TIFF has no scanlines to read, so its bands are cut from whole tiles.
            if (Shape.Read(tiff) is not { } shape || !(shape.ByRows || tiff.IsTiled()) || shape.Size != planned.SourceSize
                || planned.OutputSize != planned.SourceSize)
            {
                return DecodeError.Unsupported;
            }

            int width = shape.Size.Width;
            int height = shape.Size.Height;
            int rows = Math.Min(rowsPerBand, height);
            if (!pool.TryRent(width, rows, PixelFormat.Bgra32Premul, out PixelBuffer? buffer) || buffer is null)
            {
                return DecodeError.OutOfMemory;
            }

            // One buffer serves every band; the sink copies what it keeps before Write returns.
            using (buffer)
            {
                for (int top = 0; top < height; top += rows)
                {
                    DecodeError error = shape.ByRows
                        ? FillRows(tiff, shape, top, 0, buffer, ct, Math.Min(rows, height - top), sequential: true)
                        : FillTiles(tiff, top, Math.Min(rows, height - top), buffer, ct);
                    if (error is not DecodeError.None)
                    {
                        return error;
                    }

                    if (!sink.Write(buffer, top))
                    {
                        return DecodeError.Canceled;
                    }
                }
            }

            return DecodeError.None;
        });
    }

    private static DecodeResult RentAndFill(IBufferPool pool, int width, int height, in DecodePlan plan,
        Func<PixelBuffer, DecodeError> fill)
    {
        if (!pool.TryRent(width, height, PixelFormat.Bgra32Premul, out PixelBuffer? buffer) || buffer is null)
        {
            return DecodeResult.Fail(DecodeError.OutOfMemory, "버퍼 대여 실패");
        }

        DecodeError error = fill(buffer);
        if (error is not DecodeError.None)
        {
            buffer.Dispose();
            return DecodeResult.Fail(error, "TIFF 디코딩 실패");
        }

        return DecodeResult.Ok(buffer, plan);
    }

    /// <summary>
    /// 스캔라인 <paramref name="top"/>부터 <paramref name="rows"/>줄(기본은 대상 높이)을 읽어 <paramref name="left"/>열부터
    /// 대상 너비만큼 BGRA 로 옮긴다.
    /// </summary>
    /// <param name="sequential">앞선 호출이 <paramref name="top"/> 바로 앞 줄까지 읽었으면 참.</param>
    private static DecodeError FillRows(Tiff tiff, Shape shape, int top, int left, PixelBuffer destination,
        CancellationToken ct, int rows = -1, bool sequential = false)
    {
        rows = rows < 0 ? destination.Height : rows;
        byte[] scanline = new byte[tiff.ScanlineSize()];
        // Compressed strips can't seek to a row (libtiff has no random access inside them), so a
        // read that does not continue the previous one starts at its strip's first row.
        for (int skipped = sequential ? top : top - top % shape.RowsPerStrip; skipped < top; skipped++)
        {
            if (!tiff.ReadScanline(scanline, skipped))
            {
                return DecodeError.Corrupt;
            }
        }

        int samples = shape.Samples;
        // Grey repeats its one sample into B, G and R; RGB reads samples 0, 1 and 2.
        int green = shape.Colors == 3 ? 1 : 0;
        int blue = shape.Colors == 3 ? 2 : 0;
        for (int row = 0; row < rows; row++)
        {
            if (row % RowsPerCheck == 0 && ct.IsCancellationRequested)
            {
                return DecodeError.Canceled;
            }

            if (!tiff.ReadScanline(scanline, top + row))
            {
                return DecodeError.Corrupt;
            }

            Span<byte> target = destination.RowSpan(row);
            for (int x = 0, s = left * samples; x < target.Length; x += 4, s += samples)
            {
                int r = scanline[s];
                int g = scanline[s + green];
                int b = scanline[s + blue];
                int a = shape.Alpha == TiffAlphaKind.None ? 255 : scanline[s + shape.Colors];
                if (shape.Alpha == TiffAlphaKind.Straight && a != 255)
                {
                    r = (r * a + 127) / 255;
                    g = (g * a + 127) / 255;
                    b = (b * a + 127) / 255;
                }

                target[x] = (byte)b;
                target[x + 1] = (byte)g;
                target[x + 2] = (byte)r;
                target[x + 3] = (byte)a;
            }
        }

        return DecodeError.None;
    }

    /// <summary>
    /// 줄 <paramref name="top"/>부터 <paramref name="rows"/>줄이 걸친 타일을 libtiff 의 RGBA 변환으로 풀어 BGRA 로 옮긴다.
    /// <see cref="Raster.TiffRasterReader"/> 처럼, 타일은 늘 타일 높이만큼 아래에서 위로 채워진다.
    /// </summary>
    private static DecodeError FillTiles(Tiff tiff, int top, int rows, PixelBuffer destination, CancellationToken ct)
    {
        int tileWidth = tiff.GetField(TiffTag.TILEWIDTH)?[0].ToInt() ?? 0;
        int tileHeight = tiff.GetField(TiffTag.TILELENGTH)?[0].ToInt() ?? 0;
        int[] raster = new int[tileWidth * tileHeight];
        for (int tileTop = top - top % tileHeight; tileTop < top + rows; tileTop += tileHeight)
        {
            if (ct.IsCancellationRequested)
            {
                return DecodeError.Canceled;
            }

            for (int left = 0; left < destination.Width; left += tileWidth)
            {
                if (!tiff.ReadRGBATile(left, tileTop, raster))
                {
                    return DecodeError.Corrupt;
                }

                int columns = Math.Min(tileWidth, destination.Width - left);
                for (int y = Math.Max(top, tileTop); y < Math.Min(top + rows, tileTop + tileHeight); y++)
                {
                    ReadOnlySpan<int> source = raster.AsSpan((tileHeight - 1 - (y - tileTop)) * tileWidth, columns);
                    Span<uint> target = MemoryMarshal.Cast<byte, uint>(destination.RowSpan(y - top)).Slice(left, columns);
                    for (int x = 0; x < columns; x++)
                    {
                        // libtiff packs R, G, B, A from the low byte up, alpha already associated; BGRA swaps R and B.
                        uint abgr = (uint)source[x];
                        target[x] = (abgr & 0xFF00FF00u) | ((abgr >> 16) & 0xFFu) | ((abgr & 0xFFu) << 16);
                    }
                }
            }
        }

        return DecodeError.None;
    }

    /// <summary>
    /// libtiff 의 RGBA 변환으로 전체를 읽는다. 파일 자신의 방향을 요청해 뒤집기 없이 저장된 행 순서를 받는다.
    /// 변환 결과는 이미 곱한 알파이고, 알파가 없는 계획이면 255 로 채운다.
    /// </summary>
    private static DecodeError FillRgba(Tiff tiff, Shape shape, PixelBuffer destination)
    {
        int width = shape.Size.Width;
        int[] raster = GC.AllocateUninitializedArray<int>(width * shape.Size.Height);
        if (!tiff.ReadRGBAImageOriented(width, shape.Size.Height, raster, (Orientation)shape.Orientation, true))
        {
            return DecodeError.Corrupt;
        }

        uint opaque = shape.Alpha == TiffAlphaKind.None ? 0xFF000000u : 0u;
        for (int y = 0; y < shape.Size.Height; y++)
        {
            ReadOnlySpan<int> source = raster.AsSpan(y * width, width);
            Span<uint> target = MemoryMarshal.Cast<byte, uint>(destination.RowSpan(y));
            for (int x = 0; x < width; x++)
            {
                // libtiff packs R, G, B, A from the low byte up; BGRA swaps R and B.
                uint abgr = (uint)source[x];
                target[x] = (abgr & 0xFF00FF00u) | ((abgr >> 16) & 0xFFu) | ((abgr & 0xFFu) << 16) | opaque;
            }
        }

        return DecodeError.None;
    }

    private static DecodeResult Unreadable => DecodeResult.Fail(DecodeError.Corrupt, "TIFF 머리를 읽지 못했다");

    /// <summary>고정한 입력 위에 TIFF 를 열고 본문을 부른다. 열지 못하면 <paramref name="failed"/>.</summary>
    private static unsafe T WithTiff<T>(ReadOnlySpan<byte> data, T failed, Func<Tiff, T> body)
    {
        if (data.IsEmpty)
        {
            return failed;
        }

        fixed (byte* source = data)
        {
            using var stream = new UnmanagedMemoryStream(source, data.Length);
            using Tiff? tiff = Tiff.ClientOpen("tiff", "r", stream, new TiffStream());
            return tiff is null ? failed : body(tiff);
        }
    }

    /// <param name="Colors">행 단위로 읽는 형태의 색 표본 수(회색 1, RGB 3). 그 밖은 0.</param>
    /// <param name="ByRows">8비트 부호 없는 연속 표본의 스트립 RGB(A)·회색(+알파)이면 참.</param>
    private readonly record struct Shape(PageDimensions Size, ImageOrientation Orientation, TiffAlphaKind Alpha,
        int Samples, int Colors, bool ByRows, int RowsPerStrip)
    {
        public static Shape? Read(Tiff tiff)
        {
            var size = new PageDimensions(
                tiff.GetField(TiffTag.IMAGEWIDTH)?[0].ToInt() ?? 0,
                tiff.GetField(TiffTag.IMAGELENGTH)?[0].ToInt() ?? 0);
            if (!size.IsValid)
            {
                return null;
            }

            int orientation = tiff.GetFieldDefaulted(TiffTag.ORIENTATION)?[0].ToInt() ?? 1;
            int samples = tiff.GetFieldDefaulted(TiffTag.SAMPLESPERPIXEL)?[0].ToInt() ?? 1;
            int bits = tiff.GetFieldDefaulted(TiffTag.BITSPERSAMPLE)?[0].ToInt() ?? 1;
            var planar = (PlanarConfig)(tiff.GetFieldDefaulted(TiffTag.PLANARCONFIG)?[0].ToInt() ?? 1);
            var format = (SampleFormat)(tiff.GetFieldDefaulted(TiffTag.SAMPLEFORMAT)?[0].ToInt() ?? 1);
            var photometric = (Photometric)(tiff.GetField(TiffTag.PHOTOMETRIC)?[0].ToInt() ?? -1);
            // The default (2^32 - 1) reads as -1 here: one strip holds the whole image.
            int strip = tiff.GetFieldDefaulted(TiffTag.ROWSPERSTRIP)?[0].ToInt() ?? -1;
            TiffAlphaKind alpha = AlphaOf(tiff);
            int colors = photometric switch
            {
                Photometric.RGB => 3,
                Photometric.MINISBLACK => 1,
                _ => 0,
            };
            bool byRows = colors > 0 && bits == 8 && planar == PlanarConfig.CONTIG && format == SampleFormat.UINT
                && !tiff.IsTiled() && samples == colors + (alpha == TiffAlphaKind.None ? 0 : 1);
            return new Shape(size, orientation is >= 1 and <= 8 ? (ImageOrientation)orientation : ImageOrientation.Normal,
                alpha, samples, colors, byRows, strip <= 0 ? size.Height : Math.Min(strip, size.Height));
        }

        /// <summary>첫 부가 표본의 종류. 지정되지 않은 부가 표본은 알파로 보지 않는다.</summary>
        private static TiffAlphaKind AlphaOf(Tiff tiff)
        {
            short[]? kinds = tiff.GetField(TiffTag.EXTRASAMPLES)?[1].ToShortArray();
            return kinds is { Length: > 0 }
                ? (ExtraSample)kinds[0] switch
                {
                    ExtraSample.ASSOCALPHA => TiffAlphaKind.Premultiplied,
                    ExtraSample.UNASSALPHA => TiffAlphaKind.Straight,
                    _ => TiffAlphaKind.None,
                }
                : TiffAlphaKind.None;
        }
    }
}
