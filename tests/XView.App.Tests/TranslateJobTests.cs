using XView.App.Translate;
using XView.Stubs.TranslateServer;

namespace XView.App.Tests;

/// <summary>
/// A queued translation's own parts against the translate server stand-in on 127.0.0.1: the
/// <see cref="BackgroundTranslateJob"/> with its endpoint, key and cancellation, the
/// <see cref="TranslateApiClient"/>, and <see cref="TranslatePlacement"/>.
/// </summary>
public sealed class TranslateJobTests : IAsyncLifetime
{
    private const string Key = "test-key";
    /// <summary>
    /// One static client is shared by all tests. Each test's server address comes from the job, not
    /// from the client.
    /// </summary>
    private static readonly HttpClient Http = new();

    private readonly string _root = Directory.CreateTempSubdirectory("xview-translate-").FullName;
    private Microsoft.AspNetCore.Builder.WebApplication _server = null!;
    private Uri _endpoint = null!;

    public async Task InitializeAsync()
    {
        // Port 0 picks a free port. The 64 KiB upload cap is far above the few bytes these pages
        // hold.
        _server = TranslateStandIn.Create("http://127.0.0.1:0", Key, maxUploadBytes: 64 * 1024);
        await _server.StartAsync();
        // The server listens on one address, so Single holds, and /api/v1 is added to give the
        // job's endpoint.
        _endpoint = new Uri(_server.Urls.Single() + "/api/v1");
    }

    public async Task DisposeAsync()
    {
        await _server.DisposeAsync();
        Directory.Delete(_root, recursive: true);
    }

    private BackgroundTranslateJob Job(TranslateSaveMode mode, string key, byte[] page)
    {
        var path = Path.Combine(_root, "page.png");
        File.WriteAllBytes(path, page);
        // Resolving must succeed for the test to start, and refusal is shown as the message if it
        // does not.
        Assert.True(TranslateTarget.TryResolve(path, null, out var target, out var refusal), refusal);
        return new BackgroundTranslateJob(1, target, mode, _endpoint, key);
    }

    /// <summary>
    /// The client takes its endpoint and key from the job, so a job built with a wrong key sends
    /// that key.
    /// </summary>
    private Task<TranslateResult> TranslateAsync(
        BackgroundTranslateJob job, IProgress<TranslateJobStatus>? progress, CancellationToken ct = default) =>
        new TranslateApiClient(Http, job.Endpoint, job.ApiKey).TranslateAsync(
            job.Target.Path, job.Target.UploadName, Path.Combine(_root, "translated"), ".png", progress, ct);

    [Fact]
    public async Task TranslatedPageIsPlacedBesideTheOriginal()
    {
        // The page bytes start like a PNG signature and go on with three more bytes.
        using var job = Job(TranslateSaveMode.NewFile, Key, [0x89, (byte)'P', (byte)'N', (byte)'G', 1, 2, 3]);
        var states = new List<string>();

        // Each status's raw text is kept in the order reported, for the checks at the end.
        var result = await TranslateAsync(job, new SyncProgress<TranslateJobStatus>(status => states.Add(status.RawStatus)));
        Assert.True(result.IsSuccess, result.Detail);
        Assert.True(TranslatePlacement.TryStage(job.Target.Path, result.OutputPath!, out var staging, out var failure), failure);
        var placed = TranslatePlacement.PlaceBeside(job.Target.Path, staging, ".png", string.Empty);

        // With a new-file save the result gets the original's name plus _translated, in the same
        // folder.
        Assert.Equal(Path.Combine(_root, "page_translated.png"), placed.FinalPath);
        // The stand-in hands back the very file it got.
        Assert.Equal(File.ReadAllBytes(job.Target.Path), File.ReadAllBytes(placed.FinalPath!));
        // The first status is uploading and the last downloading, with running somewhere between.
        Assert.Equal("uploading", states[0]);
        Assert.Contains("running", states);
        Assert.Equal("downloading", states[^1]);
    }

    [Fact]
    public void OverwriteTakesTheOriginalsNameOnceTheOriginalIsGone()
    {
        var original = Path.Combine(_root, "page.png");
        var result = Path.Combine(_root, "translated.png");
        File.WriteAllBytes(original, [1, 2, 3]);
        File.WriteAllBytes(result, [4, 5, 6]);
        // The result is staged while the original still exists, so placing it over the original
        // does not depend on the delete that follows.
        Assert.True(TranslatePlacement.TryStage(original, result, out var staging, out var failure), failure);
        // MainWindow sends the original to the recycle bin first.
        File.Delete(original);

        var placed = TranslatePlacement.PlaceOver(original, staging, ".png");

        Assert.True(placed.Overwrote);
        Assert.Equal(original, placed.FinalPath);
        // The original's path now holds the result's bytes, not the old ones.
        Assert.Equal([4, 5, 6], File.ReadAllBytes(original));
    }

    [Fact]
    public async Task AWrongKeyIsRefusedAndNothingIsWritten()
    {
        using var job = Job(TranslateSaveMode.NewFile, "wrong-key", [1, 2, 3]);

        var result = await TranslateAsync(job, null);

        Assert.Equal(TranslateError.Unauthorized, result.Error);
        // Only the test's own page.png is in the folder: nothing was written beside it.
        Assert.Equal(["page.png"], Directory.GetFiles(_root).Select(Path.GetFileName));
    }

    [Fact]
    public async Task CancellingTheJobStopsItsTranslation()
    {
        using var job = Job(TranslateSaveMode.Overwrite, Key, [1, 2, 3]);
        // The linked token is what the client gets, so job.Cancel ends the request in flight.
        using var linked = job.CreateLinkedCancellation(CancellationToken.None);

        // Cancelled from the queue as soon as the server has queued it.
        var result = await TranslateAsync(job, new SyncProgress<TranslateJobStatus>(status =>
        {
            // The job is cancelled as soon as the server reports it queued, before any result
            // exists.
            if (status.State == TranslateJobState.Queued) job.Cancel();
        }), linked.Token);

        Assert.Equal(TranslateError.Canceled, result.Error);
        // The overwrite job was cancelled before it finished, so the original stays and nothing is
        // added next to it.
        Assert.Equal(["page.png"], Directory.GetFiles(_root).Select(Path.GetFileName));
    }
}
