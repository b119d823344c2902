using XView.Abstractions;

namespace XView.Core.Raster;

/// <summary>
/// Receives a raster's pixels while its bake is still reading them, so the final cache entry costs
/// no second pass over the picture — the raster-side twin of
/// <see cref="IDecodePreviewSink"/>, and the same lifetime contract.
/// </summary>
public interface IRasterPreviewSink
{
    /// <summary>
    /// Hands over the result the progressive reader produced. The sink owns it from here and must
    /// dispose it: it carries a pixel buffer worth keeping, not just a size.
    /// </summary>
    void Publish(in RasterReadResult ownedPreview, in DecodePreview preview);
}
