using XView.Abstractions;
using XView.App.Rendering;
using XView.Core.Raster;

namespace XView.App.Composition;

/// <summary>
/// 래스터 축의 열기: 큰 그림과 TIFF 를 쪽이 아닌 영역으로 읽는 보기로 연다. 구워 둔 레벨 더미가
/// 있으면 그것을 연다.
/// </summary>
internal sealed class RasterOpener
{
    private readonly AppServices _services;
    private readonly RasterBakeService _bakery;

    internal RasterOpener(AppServices services, RasterBakeService bakery)
    {
        _services = services;
        _bakery = bakery;
    }

    internal BookOpenResult Open(string path)
    {
        string title = Path.GetFileName(path);
        // The baked copy has the same size as the original, so the view is the same either way.
        RasterOpenResult opened = RasterReaderFactory.Open(_bakery.CachedPathFor(path) ?? path, _services.Decoders);
        if (!opened.IsSuccess || opened.Reader is null)
        {
            return BookOpenResult.Fail(title, ToOpenError(opened.Error), opened.Detail);
        }

        var view = new RasterView(new RasterTileReader(opened.Reader, _services.Pool), title);
        return BookOpenResult.ForRaster(view, title, opened.Geo);
    }

    private static OpenError ToOpenError(RasterError error) => error switch
    {
        RasterError.NotFound => OpenError.NotFound,
        RasterError.IoFailure => OpenError.IoFailure,
        RasterError.UnsupportedLayout => OpenError.UnsupportedFormat,
        RasterError.TooLarge or RasterError.OutOfMemory => OpenError.TooLarge,
        _ => OpenError.Corrupt,
    };
}
