using System.IO.Compression;
using XView.App.Translate;
using XView.Stubs.TranslateServer;

namespace XView.App.Tests;

/// <summary>
/// Queued translations against the translate server stand-in on 127.0.0.1, run the way
/// MainWindow runs a <see cref="BackgroundTranslateJob"/>: its linked cancellation, the client,
/// then the placement its save mode asks for.
/// </summary>
public sealed class TranslateJobTests : IAsyncLifetime
{
    private const string Key = "test-key";
    private static readonly HttpClient Http = new();

    private readonly string _root = Directory.CreateTempSubdirectory("xview-translate-").FullName;
    private Microsoft.AspNetCore.Builder.WebApplication _server = null!;
    private Uri _endpoint = null!;

    public async Task InitializeAsync()
    {
        _server = TranslateStandIn.Create("http://127.0.0.1:0", Key, maxUploadBytes: 64 * 1024);
        await _server.StartAsync();
        _endpoint = new Uri(_server.Urls.Single() + "/api/v1");
    }

    public async Task DisposeAsync()
    {
        await _server.DisposeAsync();
        Directory.Delete(_root, recursive: true);
    }

    /// <summary>
    /// What MainWindow does for one job (RunQueuedTranslateInAsync, PlaceTranslationAsync); the
    /// original goes to the recycle bin there, and is deleted here.
    /// </summary>
    private async Task<(TranslateResult Result, TranslatePlacementResult? Placed)> RunAsync(
        BackgroundTranslateJob job, IProgress<TranslateJobStatus>? progress = null)
    {
        using var linked = job.CreateLinkedCancellation(CancellationToken.None);
        var target = job.Target;
        var work = Directory.CreateDirectory(Path.Combine(_root, "work", job.Id.ToString())).FullName;
        var result = await new TranslateApiClient(Http, job.Endpoint, job.ApiKey).TranslateAsync(
            target.Path, target.UploadName, Path.Combine(work, "translated"),
            target.IsBook ? ".zip" : Path.GetExtension(target.Path), progress, linked.Token);
        if (!result.IsSuccess)
        {
            return (result, null);
        }

        var extension = target.IsBook ? TranslateResultExtension.ForBook(target.Path) : Path.GetExtension(result.OutputPath);
        Assert.True(TranslatePlacement.TryStage(target.Path, result.OutputPath!, out var staging, out var failure), failure);
        if (job.Mode == TranslateSaveMode.NewFile)
        {
            return (result, TranslatePlacement.PlaceBeside(target.Path, staging, extension, string.Empty));
        }

        File.Delete(target.Path);
        return (result, TranslatePlacement.PlaceOver(target.Path, staging, extension));
    }

    private string Make(string name, byte[] bytes)
    {
        var path = Path.Combine(_root, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    private static byte[] Book()
    {
        using var memory = new MemoryStream();
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var name in new[] { "001.png", "002.png" })
            {
                using var entry = zip.CreateEntry(name).Open();
                entry.Write([0x89, (byte)'P', (byte)'N', (byte)'G', (byte)name[2]]);
            }
        }

        return memory.ToArray();
    }

    [Theory]
    [InlineData("page.png", TranslateSaveMode.NewFile, "page_translated.png")]
    [InlineData("book.cbz", TranslateSaveMode.Overwrite, "book.cbz")]
    public async Task ResultIsPlacedAsTheSaveModeSays(string name, TranslateSaveMode mode, string expected)
    {
        var bytes = name.EndsWith(".cbz") ? Book() : [0x89, (byte)'P', (byte)'N', (byte)'G', 1, 2, 3];
        var original = Make(name, bytes);
        Assert.True(TranslateTarget.TryResolve(original, null, out var target, out var refusal), refusal);
        using var job = new BackgroundTranslateJob(1, target, mode, _endpoint, Key);
        var states = new List<string>();

        var (result, placed) = await RunAsync(job, new SyncProgress<TranslateJobStatus>(status => states.Add(status.RawStatus)));

        Assert.True(result.IsSuccess, result.Detail);
        Assert.True(placed!.IsSuccess, placed.Note);
        Assert.Equal(Path.Combine(_root, expected), placed.FinalPath);
        Assert.Equal(mode == TranslateSaveMode.Overwrite, placed.Overwrote);
        // The stand-in hands back the very file it got.
        Assert.Equal(bytes, File.ReadAllBytes(placed.FinalPath!));
        Assert.Equal(mode == TranslateSaveMode.NewFile, File.Exists(original) && original != placed.FinalPath);
        Assert.Equal("uploading", states[0]);
        Assert.Contains("running", states);
        Assert.Equal("downloading", states[^1]);
    }

    [Theory]
    [InlineData("wrong-key", 16, nameof(TranslateError.Unauthorized))]
    [InlineData(Key, 100 * 1024, nameof(TranslateError.TooLarge))]
    public async Task ServerRefusalsBecomeTheMatchingError(string key, int size, string expected)
    {
        Assert.True(TranslateTarget.TryResolve(Make("page.png", new byte[size]), null, out var target, out _));
        using var job = new BackgroundTranslateJob(2, target, TranslateSaveMode.NewFile, _endpoint, key);

        var (result, placed) = await RunAsync(job);

        Assert.Equal(Enum.Parse<TranslateError>(expected), result.Error);
        Assert.Null(placed);
        Assert.Equal(["page.png"], Directory.GetFiles(_root).Select(Path.GetFileName));
    }

    [Fact]
    public async Task CancelStopsTheJob()
    {
        var original = Make("page.png", [1, 2, 3]);
        Assert.True(TranslateTarget.TryResolve(original, null, out var target, out _));
        using var job = new BackgroundTranslateJob(3, target, TranslateSaveMode.Overwrite, _endpoint, Key);

        // Cancelled from the queue as soon as the server has queued it.
        var (result, placed) = await RunAsync(job, new SyncProgress<TranslateJobStatus>(status =>
        {
            if (status.State == TranslateJobState.Queued) job.Cancel();
        }));

        Assert.Equal(TranslateError.Canceled, result.Error);
        Assert.Null(placed);
        Assert.Equal([1, 2, 3], File.ReadAllBytes(original));
        Assert.Empty(Directory.GetFiles(Path.Combine(_root, "work"), "*", SearchOption.AllDirectories));
    }
}
