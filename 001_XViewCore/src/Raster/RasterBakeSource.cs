/*
 * Maps the source file, asks the codec for its full-size plan and hands the mapped bytes and that
 * plan to TiffPyramidBaker, which writes the level pyramid to the destination.
 */
using XView.Abstractions;
using XView.Core.Geo;
using XView.Core.Sources;

namespace XView.Core.Raster;

/// <summary>
/// 파일을 매핑하고 코덱의 1/1 계획을 세운 다음 <see cref="TiffPyramidBaker"/>에 넘겨
/// 레벨 더미를 굽는다.
/// </summary>
public static class RasterBakeSource
{
    public static BakeResult Bake(
        string path, IBandImageDecoder decoder, in GeoReference geo, string destination,
        IBufferPool pool, IBakeProgress progress, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        ArgumentNullException.ThrowIfNull(decoder);

        long length;
        try
        {
            length = new FileInfo(path).Length;
        }
        catch (IOException error)
        {
            // Only IOException is turned into a result here. Other exceptions from FileInfo
            // propagate to the caller.
            return BakeResult.Fail(BakeError.SourceUnreadable, error.Message);
        }

        if (!MappedFileRegion.TryOpen(path, length, out MappedFileRegion? region, out SourceError opened)
            || region is null)
        {
            return BakeResult.Fail(BakeError.SourceUnreadable, $"매핑 실패 ({opened})");
        }

        // The mapping is disposed when Bake returns, so the span is valid only inside this block.
        using (region)
        {
            ReadOnlySpan<byte> data = region.GetSpan();

            var request = new DecodeRequest(0, 0);
            // The band decoder must also be an IImageDecoder, because planning goes through that
            // interface.
            if (decoder is not IImageDecoder codec
                || !codec.TryPlan(data, ref request, out DecodePlan plan))
            {
                return BakeResult.Fail(BakeError.Unsupported, "코덱이 1/1 계획을 세우지 못했다");
            }

            return TiffPyramidBaker.Bake(data, decoder, in plan, in geo, destination, pool,
                progress, ct);
        }
    }
}
