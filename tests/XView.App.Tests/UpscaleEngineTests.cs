using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using SkiaSharp;
using XView.App.Upscale;

namespace XView.App.Tests;

/// <summary>
/// The local engine runs a fake engine script written by each test (same command line, progress
/// lines on stderr, copies its input to its output); the server engine talks to a small listener
/// on 127.0.0.1.
/// </summary>
public sealed class UpscaleEngineTests : IDisposable
{
    private const string OutOfMemory = "[0 Intel(R) UHD Graphics]  vkAllocateMemory failed 4";

    private readonly string _root = Directory.CreateTempSubdirectory("xview-upscale-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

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

    private static byte[] Png(SKColor color)
    {
        using var bitmap = new SKBitmap(6, 4);
        bitmap.Erase(color);
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    /// <summary>An engine folder with the animevideo x2 model and a script standing for the executable.</summary>
    private LocalUpscaleEngine Engine(string body)
    {
        var folder = Path.Combine(_root, "app", "Upscale");
        Directory.CreateDirectory(Path.Combine(folder, "models"));
        File.WriteAllText(Path.Combine(folder, "models", "realesr-animevideov3-x2.bin"), "");
        File.WriteAllText(Path.Combine(folder, "models", "realesr-animevideov3-x2.param"), "");
        var script = Path.Combine(folder, "realesrgan-ncnn-vulkan.exe");
        File.WriteAllText(script, "#!/bin/sh\necho \"$*\" >> \"$0.log\"\n"
            + "while [ $# -gt 1 ]; do case \"$1\" in -i) in=\"$2\";; -o) out=\"$2\";; -t) tile=\"$2\";; esac; shift 2; done\n"
            + body.Replace("\r", "") + "\n");
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return new LocalUpscaleEngine(new LocalEngineLayout(Path.Combine(_root, "app")));
    }

    private string[] Calls() => File.ReadAllLines(Path.Combine(_root, "app", "Upscale", "realesrgan-ncnn-vulkan.exe.log"));

    [Fact]
    public async Task LocalEngineRetriesASmallerTileOnlyWhenTheDeviceRunsOutOfMemory()
    {
        var engine = Engine($"[ -z \"$tile\" ] && {{ echo '{OutOfMemory}' >&2; exit 255; }}\n"
                            + "echo '25.00%' >&2; echo '100.00%' >&2; cp \"$in\" \"$out\"");
        var source = Path.Combine(_root, "page.png");
        File.WriteAllBytes(source, Png(SKColors.Red));
        var output = Path.Combine(_root, "upscaled-realesr-animevideov3.png");
        var seen = new List<double>();

        var result = await engine.UpscaleImageAsync(source, output, Options("realesr-animevideov3", 2, "png"),
            CancellationToken.None, new SyncProgress<UpscaleProgress>(update => seen.Add(update.Percent)));

        Assert.True(result.IsSuccess, result.Detail);
        Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(output));
        Assert.Equal([25d, 100d], seen);
        var calls = Calls();
        Assert.Equal(2, calls.Length);
        Assert.DoesNotContain("-t", calls[0]);
        Assert.Contains("-t 256", calls[1]);
        Assert.Contains("-s 2", calls[1]);
    }

    [Fact]
    public async Task LocalEngineDoesNotRetryOtherFailures()
    {
        var engine = Engine("echo 'decode image failed' >&2; exit 3");
        var source = Path.Combine(_root, "page.png");
        File.WriteAllBytes(source, Png(SKColors.Red));

        var result = await engine.UpscaleImageAsync(source, Path.Combine(_root, "out.png"),
            Options("realesr-animevideov3", 2, "png"), CancellationToken.None);

        Assert.Equal(UpscaleError.EngineFailed, result.Error);
        Assert.Contains("decode image failed", result.Detail);
        Assert.Single(Calls());
    }

    [Fact]
    public async Task LocalEngineRebuildsABookInOrderAndItIsPlacedBesideTheOriginal()
    {
        var engine = Engine("echo '50.00%' >&2; cp \"$in\" \"$out\"");
        var book = Path.Combine(_root, "book.cbz");
        using (var zip = ZipFile.Open(book, ZipArchiveMode.Create))
        {
            foreach (var (name, bytes) in new[] { ("b/002.png", Png(SKColors.Blue)), ("notes.txt", "hi"u8.ToArray()), ("a/001.png", Png(SKColors.Green)) })
            {
                using var entry = zip.CreateEntry(name).Open();
                entry.Write(bytes);
            }
        }

        var output = Path.Combine(_root, "work", "upscaled-realesr-animevideov3.zip");
        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        var result = await engine.UpscaleArchiveAsync(book, output, Options("realesr-animevideov3", 2, "jpg"), CancellationToken.None);
        Assert.True(result.IsSuccess, result.Detail);

        var placed = UpscaleArchivePlacement.Place(book, output);
        Assert.Equal(Path.Combine(_root, "book_upscaled.cbz"), placed.FinalPath);
        using var rebuilt = ZipFile.OpenRead(placed.FinalPath!);
        Assert.Equal(["b/002.jpg", "notes.txt", "a/001.jpg"], rebuilt.Entries.Select(entry => entry.FullName));
        using var page = rebuilt.Entries[0].Open();
        Assert.Equal(SKEncodedImageFormat.Jpeg, SKCodec.Create(new MemoryStream(ReadAll(page))).EncodedFormat);
        Assert.Equal(["upscaled-realesr-animevideov3.zip"], Directory.GetFileSystemEntries(Path.Combine(_root, "work")).Select(Path.GetFileName));
    }

    [Fact]
    public async Task ServerEngineUploadsPollsAndDownloads()
    {
        var requests = new List<string>();
        await using var server = Listener.Start(async context =>
        {
            var request = context.Request;
            var body = new StreamReader(request.InputStream).ReadToEnd();
            lock (requests) requests.Add($"{request.HttpMethod} {request.Url!.AbsolutePath} {request.Headers["Authorization"]} {body}");
            var (code, reply) = request.Url.AbsolutePath switch
            {
                "/v1/jobs" => (200, "{\"id\":\"7\"}"),
                "/v1/jobs/7" => (200, "{\"status\":\"done\",\"percent\":100,\"completed_items\":1,\"total_items\":1}"),
                "/v1/jobs/7/result" => (200, "upscaled bytes"),
                _ => (404, ""),
            };
            await context.Reply(code, reply);
        });
        var source = Path.Combine(_root, "page.png");
        File.WriteAllBytes(source, Png(SKColors.Red));
        var output = Path.Combine(_root, "out.png");
        var engine = UpscaleEngineFactory.Create(UpscaleEngineKind.Remote, new HttpClient(), new Uri(server.Address, "v1/"), "secret");

        var result = await engine.UpscaleImageAsync(source, output, Options("remacri", 4, "png"), CancellationToken.None);

        Assert.True(result.IsSuccess, result.Detail);
        Assert.Equal("upscaled bytes", File.ReadAllText(output));
        Assert.StartsWith("POST /v1/jobs Bearer secret", requests[0]);
        Assert.Contains("name=model", requests[0]);
        Assert.Contains("remacri", requests[0]);
    }

    [Fact]
    public async Task ServerRejectionDetailStartsWithTheHttpCode()
    {
        await using var server = Listener.Start(context => context.Reply(429, "busy"));
        var source = Path.Combine(_root, "page.png");
        File.WriteAllBytes(source, Png(SKColors.Red));

        var result = await new RemoteUpscaleEngine(new HttpClient(), server.Address, "")
            .UpscaleImageAsync(source, Path.Combine(_root, "out.png"), Options("remacri", 4, "png"), CancellationToken.None);

        Assert.Equal(UpscaleError.ServerRejected, result.Error);
        Assert.StartsWith("HTTP 429 ", result.Detail);
        Assert.EndsWith("busy", result.Detail);
    }

    private static byte[] ReadAll(Stream stream)
    {
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return copy.ToArray();
    }

    /// <summary>An HttpListener on a free 127.0.0.1 port that hands each request to the test.</summary>
    private sealed class Listener : IAsyncDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly Task _loop;

        private Listener(Func<HttpListenerContext, Task> handle)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Address = new Uri($"http://127.0.0.1:{port}/");
            _listener.Prefixes.Add(Address.AbsoluteUri);
            _listener.Start();
            _loop = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await _listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    await handle(context);
                }
            });
        }

        internal Uri Address { get; }

        internal static Listener Start(Func<HttpListenerContext, Task> handle) => new(handle);

        public async ValueTask DisposeAsync()
        {
            _listener.Stop();
            await _loop;
            _listener.Close();
        }
    }
}

/// <summary>Reports on the caller's thread, so the values are all in by the time the call returns.</summary>
internal sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}

internal static class ListenerReply
{
    internal static async Task Reply(this HttpListenerContext context, int code, string body)
    {
        // The request is read to its end first, so a refusal is not taken for a broken connection.
        await context.Request.InputStream.CopyToAsync(Stream.Null);
        context.Response.StatusCode = code;
        var bytes = Encoding.UTF8.GetBytes(body);
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.Close();
    }
}
