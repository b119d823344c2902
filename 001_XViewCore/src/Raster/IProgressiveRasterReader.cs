using XView.Abstractions;

namespace XView.Core.Raster;

/// <summary>
/// A raster reader that can hand its pixels to a preview sink while the region is still being read.
/// </summary>
public interface IProgressiveRasterReader
{
    /// <summary>
    /// Same contract as the plain region read, except that pixels are handed to the preview sink
    /// before the read completes.
    /// </summary>
    RasterReadResult ReadRegion(
        int levelIndex, in RasterRegion region, IBufferPool pool, IRasterPreviewSink preview, CancellationToken ct);
}
