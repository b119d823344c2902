/*
 * Exercises both upscale engines built by UpscaleEngineFactory against real files in a per-test
 * temp folder. Each test writes solid red PNG pages with Page, runs an engine, and reads the
 * output's width and height back with SizeOf to check they are the input times the scale. The
 * local tests also check progress reporting, the rebuilt archive's entry order, and where its
 * output is placed. The server test starts the upscale server on a free loopback port, lists its
 * models with the right key, and then checks how the engine and the catalog client each react to a
 * wrong key.
 */
using System.IO.Compression;
using Microsoft.AspNetCore.Builder;
using SkiaSharp;
using XView.App.Upscale;
using XView.Stubs.UpscaleServer;

namespace XView.App.Tests;

/// <summary>
/// The engines the App creates through <see cref="UpscaleEngineFactory"/>: the local one runs the
/// engine stand-in (stubs/UpscaleEngine) that the build places in the Upscale folder beside the
/// tests, the server one talks to the upscale server stand-in on 127.0.0.1.
/// </summary>
public sealed class UpscaleEngineTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own folder, and Dispose
    /// removes it with everything written into it.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("xview-upscale-").FullName;

    public void Dispose()
    {
        Directory.Delete(_root, recursive: true);
    }

    /// <summary>
    /// Fixes every setting except model, scale and format, so each test varies only those three.
    /// </summary>
    private static UpscaleRequestOptions Options(string model, int scale, string format) => new()
    {
        ModelId = model,
        Scale = scale,
        OutputFormat = format,
        Concurrency = 1,
        Quality = 80,
        ArchiveCompression = UpscaleArchiveCompression.Fastest,
        RestoreFace = false,
        EnhanceTexture = false,
    };

    private static IUpscaleEngine Local() =>
        UpscaleEngineFactory.Create(UpscaleEngineKind.Local, new HttpClient(), new Uri("http://127.0.0.1/"), "");

    /// <summary>
    /// The name parameter lets one test write several pages into the shared folder without
    /// overwriting one another.
    /// </summary>
    private string Page(int width, int height, string name = "page.png")
    {
        using var bitmap = new SKBitmap(width, height);
        bitmap.Erase(SKColors.Red);
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        var path = Path.Combine(_root, name);
        File.WriteAllBytes(path, data.ToArray());
        return path;
    }

    /// <summary>
    /// SKCodec reads only the image header to get its size, so no full decode is needed.
    /// </summary>
    private static SKSizeI SizeOf(Stream encoded)
    {
        using var codec = SKCodec.Create(encoded);
        return codec.Info.Size;
    }

    [Fact]
    public async Task LocalEngineMakesTheImageScaleTimesBigger()
    {
        var output = Path.Combine(_root, "upscaled.png");
        var seen = new List<double>();

        // The 30x20 page at scale 3 must come out as 90x60; SyncProgress fills seen before the
        // await returns.
        var result = await Local().UpscaleImageAsync(Page(30, 20), output, Options("realesr-animevideov3", 3, "png"),
            CancellationToken.None, new SyncProgress<UpscaleProgress>(update => seen.Add(update.Percent)));

        Assert.True(result.IsSuccess, result.Detail);
        Assert.Equal(new SKSizeI(90, 60), SizeOf(File.OpenRead(output)));
        // A single image yields exactly one progress report, at 100 percent.
        Assert.Equal([100d], seen);
    }

    [Fact]
    public void OnlyTheDevicesOutOfMemoryLineEarnsASmallerTile()
    {
        // Describe turns the engine's output line and exit code 255 into a failure; only the
        // vkAllocateMemory line makes ShouldRetry ask for a smaller tile.
        var refused = LocalEngineFailure.Describe("m", "[0 GPU]  vkAllocateMemory failed -2", 255);
        var broken = LocalEngineFailure.Describe("m", "decode image page.png failed", 255);

        Assert.True(LocalTileLadder.ShouldRetry(refused.Error));
        Assert.False(LocalTileLadder.ShouldRetry(broken.Error));
    }

    [Fact]
    public async Task LocalEngineRebuildsABookInOrderAndItIsPlacedBesideTheOriginal()
    {
        var book = Path.Combine(_root, "book.cbz");
        using (var zip = ZipFile.Open(book, ZipArchiveMode.Create))
        {
            // Entries are written out of name order, with a non-image entry between them; the
            // rebuilt archive must keep that order, pass notes.txt through, and rename the pages
            // to .jpg.
            zip.CreateEntryFromFile(Page(8, 6, "2.png"), "b/002.png");
            zip.CreateEntry("notes.txt");
            zip.CreateEntryFromFile(Page(4, 4, "1.png"), "a/001.png");
        }

        var output = Path.Combine(_root, "work", "upscaled-realesr-animevideov3.zip");
        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        // At scale 2 the 8x6 page must become 16x12.
        var result = await Local().UpscaleArchiveAsync(book, output, Options("realesr-animevideov3", 2, "jpg"), CancellationToken.None);
        Assert.True(result.IsSuccess, result.Detail);

        // Place puts the result beside the book as book_upscaled.cbz, keeping the book's
        // extension.
        var placed = UpscaleArchivePlacement.Place(book, output);
        Assert.Equal(Path.Combine(_root, "book_upscaled.cbz"), placed.FinalPath);
        using var rebuilt = ZipFile.OpenRead(placed.FinalPath!);
        Assert.Equal(["b/002.jpg", "notes.txt", "a/001.jpg"], rebuilt.Entries.Select(entry => entry.FullName));
        using var page = new MemoryStream();
        rebuilt.Entries[0].Open().CopyTo(page);
        page.Position = 0;
        Assert.Equal(new SKSizeI(16, 12), SizeOf(page));
        // The work folder must hold only the engine's output file, so the engine leaves no other
        // files there.
        Assert.Equal(["upscaled-realesr-animevideov3.zip"], Directory.GetFileSystemEntries(Path.Combine(_root, "work")).Select(Path.GetFileName));
    }

    [Fact]
    public async Task ServerEngineUpscalesAtTheStandInAndItsRefusalsCarryTheHttpCode()
    {
        // Port 0 lets the OS choose a free port; Urls reports the bound address once StartAsync
        // has run. The server is created with the key "secret" and a single model.
        await using var server = UpscaleStandIn.Create("http://127.0.0.1:0", "secret", ["remacri"]);
        await server.StartAsync();
        var endpoint = new Uri(server.Urls.Single());
        using var http = new HttpClient();
        var output = Path.Combine(_root, "out.png");

        // Single also asserts that the catalog offers exactly one model.
        var models = await new UpscaleModelCatalogClient(http).ListAsync(endpoint, "secret");
        // At scale 4 the 30x20 page must become 120x80.
        var result = await UpscaleEngineFactory.Create(UpscaleEngineKind.Remote, http, endpoint, "secret")
            .UpscaleImageAsync(Page(30, 20), output, Options(models.Single().Id, 4, "png"), CancellationToken.None);

        Assert.True(result.IsSuccess, result.Detail);
        Assert.Equal(new SKSizeI(120, 80), SizeOf(File.OpenRead(output)));

        // With a wrong key the engine returns ServerRejected and puts the HTTP status first in
        // Detail, whereas the catalog client throws an HttpRequestException.
        var refused = await new RemoteUpscaleEngine(http, endpoint, "wrong")
            .UpscaleImageAsync(Page(30, 20), output, Options("remacri", 4, "png"), CancellationToken.None);
        Assert.Equal(UpscaleError.ServerRejected, refused.Error);
        Assert.StartsWith("HTTP 401 ", refused.Detail);
        await Assert.ThrowsAsync<HttpRequestException>(() => new UpscaleModelCatalogClient(http).ListAsync(endpoint, "wrong"));
    }
}

/// <summary>Reports on the caller's thread, so the values are all in by the time the call returns.</summary>
internal sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
{
    /// <summary>
    /// Calls the callback inline, unlike Progress&lt;T&gt;, which posts to a captured
    /// synchronization context or the thread pool.
    /// </summary>
    public void Report(T value) => report(value);
}
