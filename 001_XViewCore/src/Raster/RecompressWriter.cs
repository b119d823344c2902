/*
 * Sends a recompress request to the writer that fits the source: ReadSource classifies the file,
 * tiled and strip sources go to their own recompressor, and any other route fails as unsupported.
 */
using XView.Abstractions;
using XView.Core.Codecs;
using XView.Core.Geo;

namespace XView.Core.Raster;

/// <summary>
/// Entry point.
/// </summary>
public static class RecompressWriter
{
    public static BakeResult Write(
        string source, 
        string destination, 
        int quality, 
        in GeoReference geo,
        IProgress<RecompressProgress>? progress, 
        CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(source);
        ArgumentException.ThrowIfNullOrEmpty(destination);
        // The shape read here goes unused; each recompressor gets only the paths, and the refusal
        // only fills the failure message.
        var route = RecompressLevels.ReadSource(source, out var shape, out var refusal);
        return route switch
        {
            RecompressRoute.Tiles => TiffTileRecompressor.Write(source, destination, quality, in geo, progress, ct),
            RecompressRoute.Strips => TiffStripRecompressor.Write(source, destination, quality, in geo, progress, ct),
            _ => BakeResult.Fail(BakeError.Unsupported, $"다시 압축할 수 없는 파일이다 ({refusal})"),
        };
    }
}
