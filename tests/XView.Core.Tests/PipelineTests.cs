using System.IO.Compression;
using SkiaSharp;
using XView.Abstractions;
using XView.Core.Caching;
using XView.Core.Codecs;
using XView.Core.Memory;
using XView.Core.Pipeline;
using XView.Core.Sources;

namespace XView.Core.Tests;

public sealed class PipelineTests
{
    private const int Side = 32;
    private const long PageBytes = Side * Side * 4;

    [Fact]
    public async Task UndecodablePageIsReportedFailedAndNotRetried()
    {
        await using PageProvider provider = await OpenAsync(("001.png", Png(40, 30)), ("002.png", "not an image"u8.ToArray()));

        provider.Prioritize(Window(1, 40, 30));
        Assert.Equal(PageAvailability.Failed, (await WaitForEventAsync(provider, 1)).Availability);
        Assert.True(provider.GetPageState(1).HasFlag(PageState.Failed));

        // Every tier is dead, so no later plan gets the page read or decoded again.
        IPipelineHost host = provider;
        foreach (ScaleTier tier in Enum.GetValues<ScaleTier>())
            Assert.False(host.TryBeginJob(new PageJob(1, tier, RequestPriority.Current, 0, 0, 0)));
    }

    [Fact]
    public void CacheKeepsItsBudgetAndEvictsSpeculativePagesFirst()
    {
        using var pool = new BufferPool(1 << 24);
        using var cache = new PixelCache(pool, 3 * PageBytes, TimeProvider.System);
        cache.SetVisible(0, 0);

        // Page 0 is visible and the oldest; pages 1..3 are speculative, and only three pages fit.
        for (int i = 0; i < 4; i++)
            Assert.True(cache.TryStore(Key(i), pool.Rent(Side, Side, PixelFormat.Bgra32Premul), default));

        Assert.True(cache.BytesResident <= cache.ByteBudget);
        Assert.True(cache.Contains(Key(0)));
        Assert.False(cache.Contains(Key(1)));
        // The evicted page lives on in the reduced generation.
        Assert.True(cache.Contains(Key(1).WithTier(ScaleTier.Quarter)));

        // With every resident page visible, a speculative page is refused rather than displacing one.
        cache.SetVisible(0, 3);
        Assert.False(cache.TryStore(Key(4), pool.Rent(Side, Side, PixelFormat.Bgra32Premul), default));
        Assert.True(cache.Contains(Key(0)) && cache.Contains(Key(2)) && cache.Contains(Key(3)));
    }

    [Fact]
    public void LeaseKeepsItsPixelsUntilDisposed()
    {
        using var pool = new BufferPool(1 << 24);
        using var cache = new PixelCache(pool, 2 * PageBytes, TimeProvider.System);
        PixelBuffer buffer = pool.Rent(Side, Side, PixelFormat.Bgra32Premul);
        buffer.AsSpan().Fill(7);
        Assert.True(cache.TryStore(Key(0), buffer, default));

        Assert.True(cache.TryLease(Key(0).Page, ScaleTier.Full, false, out PixelLease first, out _));
        Assert.True(cache.TryLease(Key(0).Page, ScaleTier.Full, false, out PixelLease second, out _));
        // A second Dispose of the same lease must not release the other one.
        first.Dispose();
        first.Dispose();

        Assert.Equal(0, cache.Trim(0));
        Assert.Equal(7, second.Pixels[^1]);

        second.Dispose();
        Assert.Equal(PageBytes, cache.Trim(0));
        Assert.True(buffer.IsDisposed);
    }

    private static PixelKey Key(int index)
        => new(new PageRef(new BookId(1), index), ScaleTier.Full, PixelFormat.Bgra32Premul);

    private static PageWindow Window(int index, int width, int height)
        => new(index, index, index, ReadingDirection.LeftToRight, width, height, 0, 0, NavigationIntent.Jump);

    /// <summary>Opens a ZIP of the given entries as the App does: through the source registry, then a provider.</summary>
    private static async Task<PageProvider> OpenAsync(params (string Name, byte[] Bytes)[] entries)
    {
        string path = Path.Combine(Path.GetTempPath(), $"xview-pipeline-{Guid.NewGuid():N}.cbz");
        using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            foreach ((string name, byte[] bytes) in entries)
            {
                using Stream stream = zip.CreateEntry(name).Open();
                stream.Write(bytes);
            }
        }

        var sources = new SourceRegistry();
        sources.Register(new ZipPageSourceFactory(), priority: 100);
        sources.Register(new FolderPageSourceFactory(), priority: 10);
        var decoders = new DecoderRegistry();
        decoders.Register(new PngDecoder(), priority: 110);
        decoders.Register(new SkiaDecoder(), priority: 100);

        OpenResult opened = await sources.OpenAsync(new BookIdAllocator().Next(), path, new OpenOptions(), CancellationToken.None);
        Assert.True(opened.IsSuccess, opened.Detail);
        return new PageProvider(opened.Source!, decoders, new BufferPool(64L << 20),
            new PageProviderOptions { PixelBudgetBytes = 64L << 20 });
    }

    private static async Task<PageReadyEvent> WaitForEventAsync(PageProvider provider, int index)
    {
        // Not disposed: a late wake from a worker must not meet a disposed semaphore.
        var signal = new SemaphoreSlim(0);
        using IDisposable subscription = provider.SubscribeWake(() => signal.Release());
        var events = new PageReadyEvent[64];
        long version = 0;
        while (true)
        {
            int count = provider.DrainReady(version, events, out version, out _);
            foreach (PageReadyEvent ready in events.AsSpan(0, count))
            {
                if (ready.Index == index) return ready;
            }

            Assert.True(await signal.WaitAsync(TimeSpan.FromSeconds(10)), $"page {index} was never reported");
        }
    }

    /// <summary>An opaque PNG whose pixel (x, y) is R = 5x, G = 7y, B = 77.</summary>
    private static byte[] Png(int width, int height)
    {
        using var bitmap = new SKBitmap(width, height, SKColorType.Rgba8888, SKAlphaType.Opaque);
        for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++)
            bitmap.SetPixel(x, y, new SKColor((byte)(5 * x), (byte)(7 * y), 77));

        using SKData data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }
}
