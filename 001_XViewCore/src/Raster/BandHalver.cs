/*
 * Halves a band of interleaved 8-bit pixel rows in both directions and writes the result into a
 * row range of a larger target buffer. Each output pixel is the rounded average of a 2x2 source
 * block. Halve works out how many output rows there are and calls HalveRow once per output row. It
 * runs serially below 16 output rows and uses Parallel.For from 16 up. Each HalveRow call writes
 * only its own target row, so the parallel calls never write the same bytes.
 */
using System.Runtime.CompilerServices;

namespace XView.Core.Raster;

internal static class BandHalver
{
    private const int ParallelRowThreshold = 16;

    public static int Halve(
        byte[] source,
        int sourceWidth,
        int sourceRows,
        int samples,
        byte[] target,
        int targetRow,
        int targetWidth)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(target);

        // Odd row counts round up: 5 source rows give 3 output rows, and the last output row pairs
        // source row 4 with itself because HalveRow clamps lowerRow.
        int targetRows = (sourceRows + 1) / 2;
        if (targetRows <= 0)
        {
            return 0;
        }

        int sourceStride = sourceWidth * samples;
        int targetStride = targetWidth * samples;

        if (targetRows < ParallelRowThreshold)
        {
            for (int row = 0; row < targetRows; row++)
            {
                HalveRow(source, sourceStride, sourceWidth, sourceRows, samples,
                    target, targetStride, targetRow, targetWidth, row);
            }

            return targetRows;
        }

        Parallel.For(0, targetRows, row =>
            HalveRow(source, sourceStride, sourceWidth, sourceRows, samples,
                target, targetStride, targetRow, targetWidth, row));
        return targetRows;
    }

    private static void HalveRow(
        byte[] source,
        int sourceStride,
        int sourceWidth,
        int sourceRows,
        int samples,
        byte[] target,
        int targetStride,
        int targetRow,
        int targetWidth,
        int row)
    {
        int upperRow = row * 2;
        // Clamping to the last source row makes a trailing unpaired row average with itself.
        int lowerRow = Math.Min(upperRow + 1, sourceRows - 1);
        int upperOffset = upperRow * sourceStride;
        int lowerOffset = lowerRow * sourceStride;
        // Starts one pixel before the row start so the += samples at the top of each column step
        // lands on the first output pixel.
        int outputOffset = (targetRow + row) * targetStride - samples;

        for (int column = 0; column < targetWidth; column++)
        {
            int left = column * 2;
            // On an odd source width the last column pairs with itself, as rows do.
            int right = Math.Min(left + 1, sourceWidth - 1);
            int upperLeft = upperOffset + left * samples;
            int upperRight = upperOffset + right * samples;
            int lowerLeft = lowerOffset + left * samples;
            int lowerRight = lowerOffset + right * samples;
            outputOffset += samples;

            for (int sample = 0; sample < samples; sample++)
            {
                // Adding 2 before shifting right by 2 rounds halves up: 10, 10, 11 and 11 sum to
                // 42, plus 2 is 44, and 44 >> 2 gives 11.
                target[outputOffset + sample] = (byte)(
                    (source[upperLeft + sample]
                        + source[upperRight + sample]
                        + source[lowerLeft + sample]
                        + source[lowerRight + sample]
                        + 2) >> 2);
            }
        }
    }
}
