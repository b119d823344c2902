/*
 * Adapts a decoder's preview callbacks into raster read results for the level, region and opacity
 * captured at construction, and passes each one to the outer sink.
 */
using XView.Abstractions;

namespace XView.Core.Raster;

/// <summary>
/// 코덱이 점진 디코딩 중에 내는 미리보기를 해당 레벨·영역의 판독 결과로 감싸
/// <see cref="IRasterPreviewSink"/>에 넘긴다.
/// </summary>
internal sealed class LevelPreviewSink : IDecodePreviewSink
{
    private readonly IRasterPreviewSink _sink;
    private readonly RasterLevel _level;
    private readonly RasterRegion _region;
    private readonly bool _isOpaque;

    public LevelPreviewSink(IRasterPreviewSink sink, RasterLevel level, RasterRegion region,
        bool isOpaque)
    {
        _sink = sink;
        _level = level;
        _region = region;
        _isOpaque = isOpaque;
    }

    public void Publish(PixelBuffer ownedPreview, in DecodePreview preview)
    {
        ArgumentNullException.ThrowIfNull(ownedPreview);

        // A preview is reported with blocksRead 0, unlike the final whole-level result, which
        // counts 1.
        var result = RasterReadResult.Ok(ownedPreview, _level, _region, blocksRead: 0L,
            isOpaque: _isOpaque);
        _sink.Publish(in result, in preview);
    }

    void IDecodePreviewSink.Publish(PixelBuffer ownedPreview, in DecodePreview preview)
        => Publish(ownedPreview, in preview);
}
