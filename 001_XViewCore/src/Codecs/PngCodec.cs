/*
 * Turns a buffer of inflated PNG scanlines into 32-bit BGRA rows in a pixel buffer. PngLayout
 * carries the image geometry, and PngRowPass.Run accepts only color types 0, 2 and 6 with a buffer
 * of at least RawLength bytes. Run walks the rows in order: PngUnfilter reverses each row's filter
 * in place using the row above, then PngSwizzle copies it into the destination. Rows must be
 * processed top to bottom, because every filter but type 0 reads the row above after that row has
 * been rebuilt.
 */
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Text;
using XView.Abstractions;

namespace XView.Core.Codecs;

// The geometry of a PNG stream as read from its header and chunk walk.
internal readonly struct PngLayout : IEquatable<PngLayout>
{
    /// <summary>
    /// Stores each value as given; nothing here range-checks the sizes or offsets.
    /// </summary>
    public PngLayout(int Width, int Height, int BitDepth, int ColorType, int Interlace, int PaletteOffset, int PaletteLength, int FirstIdatOffset, int IdatCount, long IdatTotalBytes, bool HasTransparency, bool HasAnimation, bool HasExif)
    {
        this.Width = Width;
        this.Height = Height;
        this.BitDepth = BitDepth;
        this.ColorType = ColorType;
        this.Interlace = Interlace;
        this.PaletteOffset = PaletteOffset;
        this.PaletteLength = PaletteLength;
        this.FirstIdatOffset = FirstIdatOffset;
        this.IdatCount = IdatCount;
        this.IdatTotalBytes = IdatTotalBytes;
        this.HasTransparency = HasTransparency;
        this.HasAnimation = HasAnimation;
        this.HasExif = HasExif;
    }

    public int Width { get; init; }

    public int Height { get; init; }

    public int BitDepth { get; init; }

    public int ColorType { get; init; }

    public int Interlace { get; init; }

    public int PaletteOffset { get; init; }

    public int PaletteLength { get; init; }

    public int FirstIdatOffset { get; init; }

    public int IdatCount { get; init; }

    public long IdatTotalBytes { get; init; }

    public bool HasTransparency { get; init; }

    public bool HasAnimation { get; init; }

    public bool HasExif { get; init; }

    /// <summary>
    /// Counts one byte per channel, so RGB at width 10 gives 30 pixel bytes per row; any other
    /// color type gives 0.
    /// </summary>
    public int BytesPerPixel => ColorType switch
    {
        0 => 1, // grayscale
        2 => 3, // RGB
        3 => 1, // indexed
        4 => 2, // grayscale with alpha
        6 => 4, // RGBA
        _ => 0
    };

    /// <summary>
    /// Adds one for the filter byte that leads every row; the product is taken in long so a large
    /// Width cannot overflow int. RGBA at width 100 gives 401.
    /// </summary>
    public long RowLength => 1 + (long)Width * BytesPerPixel;

    /// <summary>
    /// Height rows of RowLength bytes each; Run refuses a scratch buffer shorter than this. For
    /// example, 401 × 50 = 20050.
    /// </summary>
    public long RawLength => RowLength * Height;

    public bool HasAlphaChannel => ColorType is 4 or 6;

    /// <summary>
    /// Produces "PngLayout { Width = …, … }", with the derived properties listed after the stored
    /// ones.
    /// </summary>
    public override string ToString()
    {
        var builder = new StringBuilder()
            .Append("PngLayout")
            .Append(" { ");
        if (PrintMembers(builder))
            builder.Append(' ');
        return builder
            .Append('}')
            .ToString();
    }

    /// <summary>
    /// Always returns true, so ToString puts a space before the closing brace.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder
            .Append("Width = ").Append(Width)
            .Append(", Height = ").Append(Height)
            .Append(", BitDepth = ").Append(BitDepth)
            .Append(", ColorType = ").Append(ColorType)
            .Append(", Interlace = ").Append(Interlace)
            .Append(", PaletteOffset = ").Append(PaletteOffset)
            .Append(", PaletteLength = ").Append(PaletteLength)
            .Append(", FirstIdatOffset = ").Append(FirstIdatOffset)
            .Append(", IdatCount = ").Append(IdatCount)
            .Append(", IdatTotalBytes = ").Append(IdatTotalBytes)
            .Append(", HasTransparency = ").Append(HasTransparency)
            .Append(", HasAnimation = ").Append(HasAnimation)
            .Append(", HasExif = ").Append(HasExif)
            .Append(", BytesPerPixel = ").Append(BytesPerPixel)
            .Append(", RowLength = ").Append(RowLength)
            .Append(", RawLength = ").Append(RawLength)
            .Append(", HasAlphaChannel = ").Append(HasAlphaChannel);
        return true;
    }

    public static bool operator !=(PngLayout left, PngLayout right) => !(left == right);

    public static bool operator ==(PngLayout left, PngLayout right) => left.Equals(right);

    /// <summary>
    /// Folds the thirteen stored properties by multiply-and-add; the derived properties follow from
    /// these, so they are left out.
    /// </summary>
    public override int GetHashCode()
    {
        // Lets the running hash wrap on overflow instead of throwing.
        unchecked
        {
            const int factor = -1521134295;
            int hash = Width.GetHashCode();
            hash = hash * factor + Height.GetHashCode();
            hash = hash * factor + BitDepth.GetHashCode();
            hash = hash * factor + ColorType.GetHashCode();
            hash = hash * factor + Interlace.GetHashCode();
            hash = hash * factor + PaletteOffset.GetHashCode();
            hash = hash * factor + PaletteLength.GetHashCode();
            hash = hash * factor + FirstIdatOffset.GetHashCode();
            hash = hash * factor + IdatCount.GetHashCode();
            hash = hash * factor + IdatTotalBytes.GetHashCode();
            hash = hash * factor + HasTransparency.GetHashCode();
            hash = hash * factor + HasAnimation.GetHashCode();
            hash = hash * factor + HasExif.GetHashCode();
            return hash;
        }
    }

    /// <summary>
    /// Goes through == and so through the typed Equals below.
    /// </summary>
    public override bool Equals(object? obj) => obj is PngLayout other && this == other;

    /// <summary>
    /// Compares only the stored properties, the same set that GetHashCode hashes, so equal values
    /// hash alike.
    /// </summary>
    public bool Equals(PngLayout other) =>
        Width == other.Width && Height == other.Height && BitDepth == other.BitDepth && ColorType == other.ColorType
        && Interlace == other.Interlace && PaletteOffset == other.PaletteOffset && PaletteLength == other.PaletteLength
        && FirstIdatOffset == other.FirstIdatOffset && IdatCount == other.IdatCount && IdatTotalBytes == other.IdatTotalBytes
        && HasTransparency == other.HasTransparency && HasAnimation == other.HasAnimation && HasExif == other.HasExif;

    /// <summary>
    /// Hands out the values in the same order as the constructor parameters.
    /// </summary>
    public void Deconstruct(out int Width, out int Height, out int BitDepth, out int ColorType, out int Interlace,
        out int PaletteOffset, out int PaletteLength, out int FirstIdatOffset, out int IdatCount, out long IdatTotalBytes,
        out bool HasTransparency, out bool HasAnimation, out bool HasExif)
    {
        Width = this.Width;
        Height = this.Height;
        BitDepth = this.BitDepth;
        ColorType = this.ColorType;
        Interlace = this.Interlace;
        PaletteOffset = this.PaletteOffset;
        PaletteLength = this.PaletteLength;
        FirstIdatOffset = this.FirstIdatOffset;
        IdatCount = this.IdatCount;
        IdatTotalBytes = this.IdatTotalBytes;
        HasTransparency = this.HasTransparency;
        HasAnimation = this.HasAnimation;
        HasExif = this.HasExif;
    }
}

// Walks the inflated scanlines: each row is unfiltered in place against the previous one,
// then moved into the destination as BGRA.
internal static class PngRowPass
{
    /// <summary>
    /// Returns false for an unsupported color type, a short buffer or an unknown filter byte. On a
    /// filter failure, the rows above it are already written to destination.
    /// </summary>
    public static unsafe bool Run(byte[] scratch, in PngLayout layout, PixelBuffer destination)
    {
        int bytesPerPixel = layout.BytesPerPixel;
        // rowBytes excludes the filter byte and rowLength includes it: RGB at width 4 gives 12 and
        // 13.
        int rowBytes = layout.Width * bytesPerPixel;
        int rowLength = rowBytes + 1;
        int height = layout.Height;
        int colorType = layout.ColorType;
        // Only gray, RGB and RGBA reach the loop, so Move never sees an indexed or gray-with-alpha
        // row.
        if (colorType is not (0 or 2 or 6) || scratch.Length < layout.RawLength)
            return false;

        // Pins scratch so the raw row pointers stay valid for the whole loop.
        fixed (byte* rows = scratch)
        {
            byte* target = destination.UnsafePointer;
            int stride = destination.Stride;
            // Null marks the first row; the unfilter routines treat a missing row above as all
            // zeros.
            byte* previous = null;
            for (int y = 0; y < height; y++)
            {
                // The offset is computed in long so y × rowLength cannot overflow on tall images.
                byte* row = rows + (long)y * rowLength;
                byte* pixels = row + 1;
                // Every row but the last has the next row behind it, so wide loads may run past its end.
                bool canOverread = y != height - 1;
                // The byte at the start of each row selects the filter. Unfiltering must finish
                // before Move reads the row, and before the next row uses it as its row above.
                if (!PngUnfilter.Apply(pixels, previous, *row, rowBytes, bytesPerPixel, canOverread))
                    return false;
                // Destination row y starts y × Stride bytes into the buffer, so padding after each
                // row is left untouched.
                Move(pixels, target + (long)y * stride, layout.Width, colorType, canOverread);
                // Move only reads the row, so the rebuilt bytes stay valid as the next row's
                // reference.
                previous = pixels;
            }
        }
        return true;
    }

    /// <summary>
    /// Run admits only types 0, 2 and 6, so the default branch handles RGB. Only that branch uses
    /// wide loads that may run past the row.
    /// </summary>
    private static unsafe void Move(byte* source, byte* target, int width, int colorType, bool canOverread)
    {
        switch (colorType)
        {
            case 0:
                PngSwizzle.Gray(source, target, width);
                return;
            case 6:
                PngSwizzle.RgbaPremultiplied(source, target, width);
                return;
            default:
                PngSwizzle.Rgb(source, target, width, canOverread);
                return;
        }
    }
}

// Converts unfiltered PNG pixels into 32-bit BGRA.
internal static class PngSwizzle
{
    public static unsafe void Rgb(byte* source, byte* destination, int width, bool canOverread)
    {
        int x = 0;
        if (Vector128.IsHardwareAccelerated)
        {
            // Four pixels are 12 bytes, but the load takes 16.
            int limit = canOverread ? width : width - 2;
            for (; x + 4 <= limit; x += 4)
            {
                // Only the first 12 of the 16 loaded bytes feed the shuffle; the last four are
                // dropped.
                var pixels = Vector128.Load(source + x * 3);
                // Shuffle sets a lane to zero when its index is out of range, so each 255 index
                // clears an alpha byte and the OR then fills it with 255. The store writes exactly
                // four BGRA pixels.
                Vector128.Store(Vector128.Shuffle(pixels, RgbToBgraShuffle) | OpaqueAlpha, destination + x * 4);
            }
        }

        // Finishes the pixels the vector loop left, or all of them when no acceleration is
        // present.
        for (; x < width; x++)
        {
            byte* from = source + x * 3;
            byte* to = destination + x * 4;
            to[0] = from[2];
            to[1] = from[1];
            to[2] = from[0];
            to[3] = 255;
        }
    }

    /// <summary>
    /// Builds each pixel as a uint with alpha in the top byte; in little-endian memory its bytes
    /// read v, v, v, 255 as B, G, R, A.
    /// </summary>
    public static unsafe void Gray(byte* source, byte* destination, int width)
    {
        uint* target = (uint*)destination;
        for (int x = 0; x < width; x++)
        {
            uint value = source[x];
            target[x] = 0xFF000000u | value << 16 | value << 8 | value;
        }
    }

    /// <summary>
    /// Swaps red and blue and scales each color by alpha, so a pixel with alpha 0 becomes all
    /// zeros.
    /// </summary>
    public static unsafe void RgbaPremultiplied(byte* source, byte* destination, int width)
    {
        for (int x = 0; x < width; x++)
        {
            byte* from = source + x * 4;
            byte* to = destination + x * 4;
            int alpha = from[3];
            // Skips the multiply when alpha is 255; the colors are only reordered.
            if (alpha == 255)
            {
                to[0] = from[2];
                to[1] = from[1];
                to[2] = from[0];
                to[3] = 255;
            }
            else
            {
                to[0] = MulDiv255Round(from[2], alpha);
                to[1] = MulDiv255Round(from[1], alpha);
                to[2] = MulDiv255Round(from[0], alpha);
                to[3] = (byte)alpha;
            }
        }
    }

    /// <summary>
    /// Rounds channel × alpha / 255 without dividing. For channel 100 and alpha 50: product = 5128,
    /// 5128 &gt;&gt; 8 = 20, and (5128 + 20) &gt;&gt; 8 = 20, which is 5000 / 255 ≈ 19.6 rounded.
    /// </summary>
    private static byte MulDiv255Round(int channel, int alpha)
    {
        int product = channel * alpha + 128;
        return (byte)((product + (product >> 8)) >> 8);
    }

    /// <summary>
    /// Routes bytes 3k, 3k+1 and 3k+2 of pixel k to B, G and R. Index 255 is out of range, so
    /// Shuffle zeroes those alpha lanes.
    /// </summary>
    private static readonly Vector128<byte> RgbToBgraShuffle = Vector128.Create(
        (byte)2, (byte)1, (byte)0, (byte)255,
        (byte)5, (byte)4, (byte)3, (byte)255,
        (byte)8, (byte)7, (byte)6, (byte)255,
        (byte)11, (byte)10, (byte)9, (byte)255);

    /// <summary>
    /// Sets every fourth byte, the alpha of each of the four pixels.
    /// </summary>
    private static readonly Vector128<byte> OpaqueAlpha = Vector128.Create(
        (byte)0, (byte)0, (byte)0, (byte)255,
        (byte)0, (byte)0, (byte)0, (byte)255,
        (byte)0, (byte)0, (byte)0, (byte)255,
        (byte)0, (byte)0, (byte)0, (byte)255);
}

// Reverses the five PNG scanline filters in place.
internal static class PngUnfilter
{
    /// <summary>
    /// Here stride is the count of pixel bytes in the row, excluding the filter byte. Any filter
    /// value above 4 returns false, and Run stops there.
    /// </summary>
    public static unsafe bool Apply(byte* current, byte* previous, byte filter, int stride, int bytesPerPixel, bool canOverread)
    {
        switch (filter)
        {
            case 0:
                return true;
            case 1:
                Sub(current, stride, bytesPerPixel);
                return true;
            case 2:
                Up(current, previous, stride);
                return true;
            case 3:
                Average(current, previous, stride, bytesPerPixel);
                return true;
            case 4:
                Paeth(current, previous, stride, bytesPerPixel, canOverread);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// The first pixel has no left neighbour and stays as is. Each later byte adds an already
    /// rebuilt byte, so the loop must run in ascending order.
    /// </summary>
    private static unsafe void Sub(byte* current, int stride, int bytesPerPixel)
    {
        for (int i = bytesPerPixel; i < stride; i++)
            current[i] = (byte)(current[i] + current[i - bytesPerPixel]);
    }

    /// <summary>
    /// A missing row above counts as zeros, so the row is already final.
    /// </summary>
    private static unsafe void Up(byte* current, byte* previous, int stride)
    {
        if (previous == null)
            return;

        int i = 0;
        // Bytes depend only on the row above, so lanes can be added in parallel; vector byte adds
        // wrap modulo 256 just like the scalar cast. When 256-bit vectors are used, the last bytes
        // short of 32 go to the scalar loop.
        if (Vector256.IsHardwareAccelerated)
        {
            for (; i + Vector256<byte>.Count <= stride; i += Vector256<byte>.Count)
                Vector256.Store(Vector256.Load(current + i) + Vector256.Load(previous + i), current + i);
        }
        else if (Vector128.IsHardwareAccelerated)
        {
            for (; i + Vector128<byte>.Count <= stride; i += Vector128<byte>.Count)
                Vector128.Store(Vector128.Load(current + i) + Vector128.Load(previous + i), current + i);
        }

        for (; i < stride; i++)
            current[i] = (byte)(current[i] + previous[i]);
    }

    private static unsafe void Average(byte* current, byte* previous, int stride, int bytesPerPixel)
    {
        // With no row above, only half of the left neighbour is added.
        if (previous == null)
        {
            for (int i = bytesPerPixel; i < stride; i++)
                current[i] = (byte)(current[i] + (current[i - bytesPerPixel] >> 1));
            return;
        }

        int x = 0;
        // Taking the minimum keeps the lead loop inside a row shorter than one pixel.
        int lead = Math.Min(bytesPerPixel, stride);
        for (; x < lead; x++)
            current[x] = (byte)(current[x] + (previous[x] >> 1));
        for (; x < stride; x++)
            current[x] = (byte)(current[x] + ((current[x - bytesPerPixel] + previous[x]) >> 1));
    }

    /// <summary>
    /// With zeros above, the Paeth predictor always picks left, which makes the row a Sub row. The
    /// wide path covers only 3- and 4-byte pixels because it loads four bytes per pixel.
    /// </summary>
    private static unsafe void Paeth(byte* current, byte* previous, int stride, int bytesPerPixel, bool canOverread)
    {
        if (previous == null)
        {
            Sub(current, stride, bytesPerPixel);
            return;
        }

        if (Vector128.IsHardwareAccelerated && bytesPerPixel is 3 or 4)
        {
            PaethWide(current, previous, stride, bytesPerPixel, canOverread);
            return;
        }

        PaethScalarRow(current, previous, 0, stride, bytesPerPixel);
    }

    // One pixel per step, widened to 16-bit lanes; each pixel loads four bytes.
    private static unsafe void PaethWide(byte* current, byte* previous, int stride, int bytesPerPixel, bool canOverread)
    {
        // Each step reads bytes x to x + 3 of both rows. With 3-byte pixels and stride 12, the
        // limit 12 vectorizes pixels 0, 3 and 6, while on the last row the limit 8 covers only 0
        // and 3; the rest go to the scalar loop.
        int limit = canOverread ? stride : stride - 4;
        // Zero vectors stand in for the missing left and up-left of the first pixel.
        var left = Vector128<short>.Zero;
        var upLeft = Vector128<short>.Zero;
        int x = 0;
        for (; x + 4 <= limit; x += bytesPerPixel)
        {
            var up = LoadPixel(previous + x);
            var pixel = LoadPixel(current + x);
            // The add is done as bytes so each low byte wraps modulo 256. High bytes are zero in
            // both operands and stay zero, so every lane still holds 0–255.
            pixel = (pixel.AsByte() + Nearest(left, up, upLeft).AsByte()).AsInt16();
            // Narrow truncates each lane to a byte, and the first four bytes, in memory order,
            // form the rebuilt pixel.
            uint packed = Vector128.Narrow(pixel.AsUInt16(), pixel.AsUInt16()).AsUInt32().ToScalar();
            if (bytesPerPixel == 4)
            {
                Unsafe.WriteUnaligned(current + x, packed);
            }
            else
            {
                // Writes only three bytes, so the next pixel's still-filtered first byte, loaded
                // into lane 3, is not overwritten.
                current[x] = (byte)packed;
                current[x + 1] = (byte)(packed >> 8);
                current[x + 2] = (byte)(packed >> 16);
            }
            // The rebuilt pixel becomes the next left, and this up becomes the next up-left.
            left = pixel;
            upLeft = up;
        }

        // Resumes at x; once a vector step has run, x is at least the pixel size, so the lead loop
        // is skipped.
        PaethScalarRow(current, previous, x, stride, bytesPerPixel);
    }

    /// <summary>
    /// Picks per lane whichever of left, up or up-left lies nearest left + up − upLeft. The three
    /// distances are |up − upLeft|, |left − upLeft| and their sum's magnitude. Ties go to left,
    /// then up, as in PaethScalar. For left 10, up 20, upLeft 15, the distances are 5, 5 and 0, so
    /// upLeft wins.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector128<short> Nearest(Vector128<short> left, Vector128<short> up, Vector128<short> upLeft)
    {
        var toLeft = up - upLeft;
        var toUp = left - upLeft;
        var toUpLeft = toLeft + toUp;
        toLeft = Vector128.Abs(toLeft);
        toUp = Vector128.Abs(toUp);
        var smallest = Vector128.Min(Vector128.Abs(toUpLeft), Vector128.Min(toLeft, toUp));
        return Vector128.ConditionalSelect(
            Vector128.Equals(smallest, toLeft),
            left,
            Vector128.ConditionalSelect(Vector128.Equals(smallest, toUp), up, upLeft));
    }

    /// <summary>
    /// Places the four bytes in lanes 0–3 and zeros in lanes 4–7. The 16-bit width holds
    /// differences down to −255 and sums down to −510.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe Vector128<short> LoadPixel(byte* source) =>
        Vector128.WidenLower(Vector128.CreateScalar(Unsafe.ReadUnaligned<uint>(source)).AsByte()).AsInt16();

    /// <summary>
    /// Takes a start index so it can finish a row after PaethWide. For the first pixel, left and
    /// up-left are zero, so the predictor reduces to up.
    /// </summary>
    private static unsafe void PaethScalarRow(byte* current, byte* previous, int start, int stride, int bytesPerPixel)
    {
        int x = start;
        int lead = Math.Min(bytesPerPixel, stride);
        for (; x < lead; x++)
            current[x] = (byte)(current[x] + previous[x]);
        for (; x < stride; x++)
            current[x] = (byte)(current[x] + PaethScalar(current[x - bytesPerPixel], previous[x], previous[x - bytesPerPixel]));
    }

    /// <summary>
    /// With left 10, up 20 and upLeft 15: the estimate is 15 and the distances are 5, 5 and 0, so
    /// upLeft is returned. Strict comparisons give ties to left, then up.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static int PaethScalar(int left, int up, int upLeft)
    {
        int estimate = left + up - upLeft;
        int toLeft = estimate > left ? estimate - left : left - estimate;
        int toUp = estimate > up ? estimate - up : up - estimate;
        int toUpLeft = estimate > upLeft ? estimate - upLeft : upLeft - estimate;
        if (toLeft > toUp)
            return toUp > toUpLeft ? upLeft : up;
        return toLeft > toUpLeft ? upLeft : left;
    }
}
