using XView.Abstractions;
using XView.App.Diagnostics;
using XView.Core.Codecs;
using XView.Core.Memory;
using XView.Core.Sources;

namespace XView.App.Composition;

// The read stack, wired once at launch behind the engine's contracts by dependency injection.
// It holds no per-book state.
public sealed class AppServices : IDisposable
{
    private readonly BufferPool _pool;
    private readonly BookIdAllocator _books = new();
    private bool _disposed;

    // Wires the stack under one overall memory cap; every decode lease draws on that single
    // budget. The cap arrives as a validated argument.
    public AppServices(long pixelBudgetBytes)
    {
        // The cap must be positive; callers resolve zero or negative user settings to a real
        // budget before this point.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(pixelBudgetBytes);
        StartupTrace.Mark("services-begin");

        ISourceRegistry sources = new SourceRegistry();
        // Archive formats share one priority, above the folder source at 10, so archive factories
        // are consulted before the folder fallback.
        sources.Register(new ZipPageSourceFactory(), priority: 100);
        sources.Register(new RarPageSourceFactory(), priority: 100);
        sources.Register(new SevenZipPageSourceFactory(), priority: 100);
        sources.Register(new FolderPageSourceFactory(), priority: 10);

        IDecoderRegistry decoders = new DecoderRegistry();
        // PNG outranks the general Skia decoder, and TIFF sits below it, so a format two decoders
        // both accept goes to the higher priority.
        decoders.Register(new PngDecoder(), priority: 110);
        decoders.Register(new SkiaDecoder(), priority: 100);
        decoders.Register(new TiffDecoder(), priority: 90);
        StartupTrace.Mark("services-decoders");

        // The pool is the only disposable owned here; registries are assigned after it so every
        // exposed member exists once construction returns.
        _pool = new BufferPool(pixelBudgetBytes);
        Sources = sources;
        Decoders = decoders;
        StartupTrace.Mark("services-done");
    }

    public ISourceRegistry Sources { get; }
    public IDecoderRegistry Decoders { get; }
    public IBufferPool Pool { get { return _pool; } }

    // Bytes currently leased out of the pool.
    public long PoolBytesInUse { get { return _pool.BytesInUse; } }

    // Hands out the next book's identity; the composition root owns the single source of ids,
    // shared by every open operation.
    public BookId NextBookId()
    {
        // Ids come from one allocator so two opens never share a BookId.
        return _books.Next();
    }

    public void Dispose()
    {
        // Dispose is idempotent; a second call does not dispose the pool again.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _pool.Dispose();
    }
}
