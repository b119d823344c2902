using XView.Abstractions;
using XView.Core.Geo;
using XView.Core.Raster;

namespace XView.App.Composition;

/// <summary>
/// 큰 그림의 레벨 더미를 한 번 구워 캐시 폴더에 두고(<c>.baked.tif</c>), 그 폴더를 설정한 크기와
/// 나이 안으로 유지한다. 띠로 읽을 수 없고 버퍼 하나에 들지 않는 그림만 굽는다.
/// </summary>
public sealed class RasterBakeService : IDisposable
{
    private const long BytesPerGigabyte = 1024L * 1024 * 1024;

    private readonly AppServices _services;
    private readonly RasterCacheStore _store;
    private readonly CancellationTokenSource _disposing = new();
    private RasterCacheLimits _limits = RasterCacheLimits.Default;

    public RasterBakeService(AppServices services)
    {
        ArgumentNullException.ThrowIfNull(services);
        _services = services;
        _store = new RasterCacheStore(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "xview", "raster-cache"));
    }

    /// <summary>The baked copy of <paramref name="path"/> when one exists, marked as just used.</summary>
    internal string? CachedPathFor(string path)
    {
        string? cached = CachePathFor(path);
        if (cached is null || !File.Exists(cached))
        {
            return null;
        }

        RasterCacheStore.Touch(cached);
        return cached;
    }

    /// <summary>
    /// Bakes the image's level pyramid and returns the baked file, or null when the image needs no
    /// bake, already has its baked copy, or the bake failed or was canceled. Only a bake that runs
    /// reports progress.
    /// </summary>
    public Task<string?> TryBakeAsync(string path, IBakeProgress progress, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(progress);
        return Task.Run(() => TryBake(path, progress, ct), ct);
    }

    private string? TryBake(string path, IBakeProgress progress, CancellationToken ct)
    {
        string? destination = CachePathFor(path);
        if (destination is null || File.Exists(destination) || !NeedsBake(path, out IBandImageDecoder? decoder)
            || !_store.Prepare())
        {
            return null;
        }

        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _disposing.Token);
        // Written under a ".part" name and renamed when whole, so a crash never leaves a half
        // pyramid that looks like a finished one; the store discards stale parts.
        string part = destination + ".part";
        GeoReference geo = GeoTiffFile.Read(path);
        BakeResult baked = RasterBakeSource.Bake(path, decoder!, in geo, part, _services.Pool, progress, linked.Token);
        try
        {
            if (!baked.IsSuccess)
            {
                File.Delete(part);
                return null;
            }

            File.Move(part, destination, overwrite: true);
            return destination;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Whether the pyramid is worth baking: the levels come from the raster reader, band support
    /// from the decoder that takes the file's header.
    /// </summary>
    private bool NeedsBake(string path, out IBandImageDecoder? decoder)
    {
        decoder = null;
        RasterOpenResult opened = RasterReaderFactory.Open(path, _services.Decoders);
        if (!opened.IsSuccess || opened.Reader is null)
        {
            return false;
        }

        RasterPyramid levels;
        using (opened.Reader)
        {
            levels = opened.Reader.Levels;
        }

        byte[] header = ReadHeader(path);
        decoder = _services.Decoders.Resolve(header) as IBandImageDecoder;
        if (decoder is null)
        {
            return false;
        }

        bool hasStoredLevels = levels.Levels.Any(level => level.Index > 0 && level.Origin == RasterLevelOrigin.Directory);
        return RasterBakePlan.ShouldBake(levels, decoder.SupportsBands(header), hasStoredLevels);
    }

    private static byte[] ReadHeader(string path)
    {
        try
        {
            using FileStream stream = File.OpenRead(path);
            byte[] header = new byte[RasterModeProbe.HeaderBytes];
            return header[..stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false)];
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    private string? CachePathFor(string path)
    {
        try
        {
            var file = new FileInfo(Path.GetFullPath(path));
            return file.Exists
                ? _store.PathFor(file.FullName, file.Length, new DateTimeOffset(file.LastWriteTimeUtc, TimeSpan.Zero))
                : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>The size limit from the settings (<c>RasterCacheGigabytes</c>); the age limit stays.</summary>
    public void ApplyLimit(int gigabytes) =>
        _limits = _limits with { MaxTotalBytes = gigabytes * BytesPerGigabyte };

    public RasterCacheSweep Sweep() => _store.Sweep(_limits, DateTimeOffset.UtcNow);

    public long UsedBytes() => _store.List().Sum(entry => entry.Bytes);

    public RasterCacheSweep ClearCache() => _store.Clear();

    /// <summary>Stops a bake that is still running; the cache folder stays.</summary>
    public void Dispose()
    {
        if (!_disposing.IsCancellationRequested)
        {
            _disposing.Cancel();
        }
    }
}
