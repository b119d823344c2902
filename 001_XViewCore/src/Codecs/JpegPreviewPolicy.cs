/*
 * Allows a first-scan preview only for progressive JPEGs of at least 64 million pixels whose first
 * scan ends before half the file, e.g. at 4 MB of a 10 MB file.
 */
namespace XView.Core.Codecs;

public static class JpegPreviewPolicy
{
    public const long MinPixelsForPreview = 64 * 1000 * 1000;

    private const double MaxFirstScanFraction = 0.5;

    public static bool ShouldPreview(in JpegScanLayout layout, long totalLength, long pixelCount)
    {
        return ShouldPreview(layout, totalLength, pixelCount, MinPixelsForPreview);
    }

    public static bool ShouldPreview(in JpegScanLayout layout, long totalLength, long pixelCount, long minPixels)
    {
        return layout.HasFirstScan &&
               pixelCount >= minPixels &&
               totalLength > 0 &&
               layout.FirstScanEnd < totalLength * MaxFirstScanFraction;
    }
}
