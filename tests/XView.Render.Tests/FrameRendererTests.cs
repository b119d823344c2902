/*
 * Drives FrameRenderer.DrawFrame with stub provider, backend and texture classes and checks what
 * it draws, what it shows as placeholders, what it counts and what it prioritises. TestProvider
 * gives fixed page states and always snaps to a 100 x 150 quality, so textures placed in the cache
 * at that tier are found without any upload. TestBackend records draws and frames, and its upload
 * methods throw, so any upload attempt fails the test. The renderer is called three times on one
 * layout, changing only the window and the device-lost flag.
 */
using XView.Abstractions;
using XView.Render.Backend;
using XView.Render.Caching;
using XView.Render.Frames;
using XView.Render.Layout;
using XView.Render.Viewport;

namespace XView.Render.Tests;

public class FrameRendererTests
{
    [Fact]
    public void DrawFrameDrawsTheVisiblePagesAndSendsOnlyANewWindow()
    {
        // Page 3 is Cached but has no texture and an empty destination, so drawing it or showing a
        // placeholder for it would break the checks below.
        var provider = new TestProvider { States = [PageState.Cached, PageState.Cached, PageState.Decoding, PageState.Cached] };
        var backend = new TestBackend();
        var cache = new TextureCache(1L << 30);
        // Pages 0 and 1 already sit in the cache at the tier the provider snaps to.
        cache.Insert(0, QualityTier.Of(TestProvider.SnapWidth), new TestTexture(0, ImageOrientation.Rotate90));
        cache.Insert(1, QualityTier.Of(TestProvider.SnapWidth), new TestTexture(1, ImageOrientation.Normal));
        var renderer = new FrameRenderer(provider, backend, cache, UploadBudget.Default);
        PageLayout[] layouts =
        [
            new(0, new RectF(0, 0, 100, 150), NormalizedRect.Full, PageTraits.None),
            new(1, new RectF(100, 0, 100, 150), NormalizedRect.Full, PageTraits.None),
            new(2, new RectF(200, 0, 100, 150), NormalizedRect.Full, PageTraits.None),
            new(3, RectF.Empty, NormalizedRect.Full, PageTraits.None),
        ];
        // The reader's quarter turn applies to every page on top of each texture's own
        // orientation.
        var appearance = FrameAppearance.Of(UserOrientation.Of(QuarterTurn.Clockwise90));

        renderer.DrawFrame(layouts, Window(current: 1), in appearance);

        // Only the two pages that have cached textures are drawn, in layout order.
        Assert.Equal([0, 1], backend.Drawn.Select(d => ((TestTexture)d.Texture).Page));
        // The page's own orientation turns first, then the reader's quarter turn.
        Assert.Equal(ImageOrientation.Rotate180, backend.Drawn[0].Options.Orientation);
        // Page 2 is still decoding, so it gets a spinner at its layout rectangle instead of a
        // draw.
        Assert.Equal([(layouts[2].Destination, PlaceholderKind.Spinner)], backend.Placeholders);
        // UploadedPages stays 0 because every page drawn was already cached and the backend's
        // uploads would throw.
        Assert.Equal((2, 1, 0, true), (renderer.DrawnPages, renderer.PlaceholderPages, renderer.UploadedPages, renderer.Presented));
        Assert.Equal((1, 1), (backend.Frames, backend.Ended));
        // The first frame hands its window, current page 1, to the provider.
        Assert.Equal([1], provider.Prioritized);

        renderer.DrawFrame(layouts, Window(current: 1), in appearance);
        // The same window again does not call Prioritize a second time.
        Assert.Equal([1], provider.Prioritized);
        // The counts belong to each frame, so the second frame reports 2 again instead of adding
        // up.
        Assert.Equal(2, renderer.DrawnPages);

        backend.IsDeviceLost = true;
        // A new window is still handed to the provider while the device is lost, but the frame is
        // not presented.
        renderer.DrawFrame(layouts, Window(current: 2), in appearance);
        Assert.Equal([1, 2], provider.Prioritized);
        Assert.False(renderer.Presented);
    }

    static PageWindow Window(int current) =>
        new(current, 0, 2, ReadingDirection.LeftToRight, 300, 150, 0f, 0f, NavigationIntent.StepForward);

    sealed class TestTexture(int page, ImageOrientation orientation) : ITexture
    {
        public int Page => page;
        public int PixelWidth => TestProvider.SnapWidth;
        public int PixelHeight => 150;
        public PageDimensions SourceSize => new(PixelWidth, PixelHeight);
        public ImageOrientation Orientation => orientation;
        public bool IsOpaque => true;
        /// <summary>
        /// 100 x 150 pixels at 4 bytes each is 60000 bytes.
        /// </summary>
        public long ByteLength => PixelWidth * PixelHeight * 4L;
        public int TileCount => 1;
        public bool IsLost => false;

        public void Dispose()
        {
        }
    }

    sealed class TestBackend : IRenderBackend
    {
        public List<(ITexture Texture, RectF Destination, DrawOptions Options)> Drawn { get; } = [];
        public List<(RectF, PlaceholderKind)> Placeholders { get; } = [];
        public int Frames { get; private set; }
        public int Ended { get; private set; }
        public bool IsDeviceLost { get; set; }
        public int MaxTextureDimension => 4096;

        /// <summary>
        /// Subscribing to DeviceLost does nothing. The test drives device loss through
        /// IsDeviceLost.
        /// </summary>
        public event EventHandler? DeviceLost { add { } remove { } }

        public void BeginFrame() => Frames++;
        public void EndFrame() => Ended++;

        public void Draw(ITexture texture, in RectF destination, in NormalizedRect source, in DrawOptions options) =>
            Drawn.Add((texture, destination, options));

        public void DrawPlaceholder(in RectF destination, PlaceholderKind kind) => Placeholders.Add((destination, kind));

        /// <summary>
        /// Both upload overloads throw, so any path that tries to upload fails the test.
        /// </summary>
        public ITexture Upload(in PixelLease lease, ReadOnlySpan<TileRect> tiles) => throw new InvalidOperationException();
        public ITexture Upload(ReadOnlySpan<byte> pixels, int stride, int pixelWidth, int pixelHeight, bool isOpaque) =>
            throw new InvalidOperationException();
        public bool TryRecoverDevice() => true;
        public void Dispose()
        {
        }
    }

    sealed class TestProvider : IPageProvider
    {
        public const int SnapWidth = 100;
        public PageState[] States { get; init; } = [];
        public List<int> Prioritized { get; } = [];

        public PageState GetPageState(int index) => States[index];
        /// <summary>
        /// The desired size is ignored, so the renderer always looks up the cache tier for width
        /// 100.
        /// </summary>
        public PageQuality SnapQuality(int index, int desiredWidth, int desiredHeight, bool allowLowerQuality) =>
            new(SnapWidth, 150, true);
        /// <summary>
        /// No lease is ever handed out, so pixels can only come from the cache.
        /// </summary>
        public bool TryLease(int index, in PageQuality quality, out PixelLease lease)
        {
            lease = default;
            return false;
        }
        public void Prioritize(in PageWindow window) => Prioritized.Add(window.CurrentIndex);

        public BookId Book => default;
        public int PageCount => States.Length;
        public BookReadiness Readiness => default;
        public int SizeRevision => 0;
        public bool AreAllSizesKnown => true;
        public long ContentVersion => 0;
        public int GetPageSizes(int startIndex, Span<PageSizeInfo> destination) => 0;
        public void RequestAllPageSizes()
        {
        }
        /// <summary>
        /// Reports no ready pages and leaves the version where it was.
        /// </summary>
        public int DrainReady(long sinceVersion, Span<PageReadyEvent> buffer, out long newVersion, out bool overflowed)
        {
            (newVersion, overflowed) = (sinceVersion, false);
            return 0;
        }
        /// <summary>
        /// Throws if called, so DrawFrame must work without a wake subscription.
        /// </summary>
        public IDisposable SubscribeWake(Action wake) => throw new NotSupportedException();
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
