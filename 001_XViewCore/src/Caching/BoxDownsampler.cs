namespace XView.Core.Caching;

/// <summary>
/// BGRA 픽셀을 f×f 상자 평균으로 줄인다. 크기는 올림이고, 가장자리 상자는 남은 픽셀만 평균한다.
/// </summary>
/// <remarks>
/// Averaging premultiplied channels is what a box filter over premultiplied pixels means, so alpha needs no
/// separate pass. Rows are packed (stride = width × 4), as the buffer pool hands them out.
/// </remarks>
internal static class BoxDownsampler
{
    private const int BytesPerPixel = 4;

    /// <summary>한 변의 축소 길이 — 올림이라 1001을 4로 줄이면 251이다.</summary>
    internal static int ReducedLength(int length, int factor) => (length + factor - 1) / factor;

    /// <summary>축소본의 바이트 수.</summary>
    internal static long ReducedByteLength(int width, int height, int factor)
        => (long)ReducedLength(width, factor) * ReducedLength(height, factor) * BytesPerPixel;

    internal static void Reduce(ReadOnlySpan<byte> source, int width, int height, Span<byte> destination, int factor)
    {
        int reducedWidth = ReducedLength(width, factor);
        int reducedHeight = ReducedLength(height, factor);
        int stride = width * BytesPerPixel;
        Span<int> sums = stackalloc int[BytesPerPixel];

        for (int oy = 0; oy < reducedHeight; oy++)
        {
            int top = oy * factor;
            int bottom = Math.Min(height, top + factor);
            for (int ox = 0; ox < reducedWidth; ox++)
            {
                int left = ox * factor;
                int right = Math.Min(width, left + factor);
                sums.Clear();
                for (int y = top; y < bottom; y++)
                {
                    ReadOnlySpan<byte> row = source.Slice(y * stride + left * BytesPerPixel, (right - left) * BytesPerPixel);
                    for (int i = 0; i < row.Length; i++)
                        sums[i & 3] += row[i];
                }

                // Rounded to nearest: a box of 16 pixels summing 24 gives 2, not 1.
                int count = (bottom - top) * (right - left);
                Span<byte> pixel = destination.Slice((oy * reducedWidth + ox) * BytesPerPixel, BytesPerPixel);
                for (int c = 0; c < BytesPerPixel; c++)
                    pixel[c] = (byte)((sums[c] + count / 2) / count);
            }
        }
    }
}
