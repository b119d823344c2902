/*
 * Sends one file to the upscale server as a job and brings the result back to outputPath. RunAsync
 * uploads the file as a multipart form, then polls the job's status about once a second and
 * reports each reply as progress. On "done" it hands off to DownloadAsync, which streams the
 * result to disk. Refusals, unreadable replies, network errors, an unreadable source and
 * cancellation come back as UpscaleResult failures rather than exceptions. Address and Request are
 * shared with the model catalog client, so those calls use the same URL rule and bearer header.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text.Json;

namespace XView.App.Upscale;

/// <summary>
/// The upscale server at <c>Upscale.Endpoint</c>. One file (an image, or a whole book that comes
/// back as a zip) goes up as a job:
/// <list type="bullet">
/// <item><c>POST {endpoint}/jobs</c>, multipart: <c>file</c> plus the request fields of
/// <see cref="UpscaleRequestOptions"/> → <c>{"id": "…"}</c></item>
/// <item><c>GET {endpoint}/jobs/{id}</c> → <c>{"status": "queued|running|done|error|cancelled",
/// "stage", "percent", "completed_items", "total_items", "current_item", "message", "error"}</c></item>
/// <item><c>GET {endpoint}/jobs/{id}/result</c> → the upscaled file</item>
/// </list>
/// The key goes as <c>Authorization: Bearer</c>. A refusal's detail starts with
/// <c>HTTP {code} </c>, which the retry rule reads.
/// </summary>
internal sealed class RemoteUpscaleEngine : IUpscaleEngine
{
    /// <summary>
    /// Wait between status polls; the delay takes the caller's token, so cancelling stops the wait
    /// at once.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);

    private readonly HttpClient _http;
    private readonly Uri _endpoint;
    private readonly string _apiKey;

    internal RemoteUpscaleEngine(HttpClient http, Uri endpoint, string apiKey)
    {
        _http = http;
        _endpoint = endpoint;
        // A null key becomes empty, which Request treats as no key and sends no Authorization
        // header.
        _apiKey = apiKey ?? string.Empty;
    }

    /// <summary>
    /// Both entry points run the same job, and nothing in the request marks image versus book; only
    /// the uploaded file differs.
    /// </summary>
    public Task<UpscaleResult> UpscaleImageAsync(
        string sourcePath,
        string outputPath,
        UpscaleRequestOptions options,
        CancellationToken cancellationToken,
        IProgress<UpscaleProgress>? progress = null) =>
        RunAsync(sourcePath, outputPath, options, cancellationToken, progress);

    public Task<UpscaleResult> UpscaleArchiveAsync(
        string sourcePath,
        string outputPath,
        UpscaleRequestOptions options,
        CancellationToken cancellationToken,
        IProgress<UpscaleProgress>? progress = null) =>
        RunAsync(sourcePath, outputPath, options, cancellationToken, progress);

    /// <summary>A path under the endpoint, whether or not the setting ends in a slash.</summary>
    internal static Uri Address(Uri endpoint, string relative) =>
        new(new Uri(endpoint.AbsoluteUri.TrimEnd('/') + "/"), relative);

    /// <summary>
    /// Builds a fresh message on every call because an HttpRequestMessage can be sent only once;
    /// the polling loop relies on this by building one each round.
    /// </summary>
    internal static HttpRequestMessage Request(HttpMethod method, Uri address, string apiKey)
    {
        var request = new HttpRequestMessage(method, address);
        // A blank or whitespace-only key sends no header; otherwise the key is trimmed, so a
        // pasted key with a trailing newline still matches.
        if (!string.IsNullOrWhiteSpace(apiKey))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey.Trim());
        }

        return request;
    }

    private async Task<UpscaleResult> RunAsync(
        string sourcePath,
        string outputPath,
        UpscaleRequestOptions options,
        CancellationToken cancellationToken,
        IProgress<UpscaleProgress>? progress)
    {
        // The catches below cover the whole run, including the awaited download, so its network
        // errors and cancellation end up here too.
        try
        {
            string id;
            FileStream source;
            try
            {
                // A missing file or folder raises an IOException subclass, so it lands in the
                // catch below as SourceUnavailable before anything is sent.
                source = File.OpenRead(sourcePath);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return UpscaleResult.Failure(UpscaleError.SourceUnavailable, exception.Message);
            }

            // Reported only after the file opens, so a missing source reports no upload; counts
            // stay zero until the server sends its own.
            progress?.Report(new UpscaleProgress("uploading", "upload", 0d, 0, 0, Path.GetFileName(sourcePath), "서버로 보내는 중…"));
            using (source)
            using (var form = Form(source, Path.GetFileName(sourcePath), options))
            using (var request = Request(HttpMethod.Post, Address(_endpoint, "jobs"), _apiKey))
            {
                request.Content = form;
                // The source file stays open only for this block and is closed once the upload
                // reply is in, before polling starts.
                using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    // A non-success status ends the run with the code and body excerpt that
                    // RejectedAsync formats.
                    return await RejectedAsync(UpscaleError.ServerRejected, response, cancellationToken).ConfigureAwait(false);
                }

                // Malformed JSON throws JsonException, which the last catches turn into
                // InvalidResponse; valid JSON without a string "id" (an array, or a numeric id)
                // leaves the id empty for the check below.
                using var created = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
                id = created.RootElement.ValueKind == JsonValueKind.Object
                     && created.RootElement.TryGetProperty("id", out var value)
                     && value.ValueKind == JsonValueKind.String
                    ? value.GetString() ?? string.Empty
                    : string.Empty;
                if (id.Length == 0)
                {
                    return UpscaleResult.Failure(UpscaleError.InvalidResponse, "서버가 작업 번호를 돌려주지 않았습니다.");
                }
            }

            var job = Address(_endpoint, "jobs/" + Uri.EscapeDataString(id));
            // Only "queued" and "running" go round again; every other status ends the run.
            while (true)
            {
                using var request = Request(HttpMethod.Get, job, _apiKey);
                using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    return await RejectedAsync(UpscaleError.ServerRejected, response, cancellationToken).ConfigureAwait(false);
                }

                using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
                var root = body.RootElement;
                // Trimmed and lowercased so " Done" or "DONE" match the cases below.
                var status = Text(root, "status").Trim().ToLowerInvariant();
                // Every reply is reported, including terminal ones. Missing or mistyped fields
                // arrive as empty text or 0, and item counts are truncated to int, so 3.9 becomes
                // 3.
                progress?.Report(new UpscaleProgress(
                    status,
                    Text(root, "stage"),
                    Number(root, "percent"),
                    (int)Number(root, "completed_items"),
                    (int)Number(root, "total_items"),
                    Text(root, "current_item"),
                    Text(root, "message")));
                switch (status)
                {
                    case "done":
                        return await DownloadAsync(Address(_endpoint, "jobs/" + Uri.EscapeDataString(id) + "/result"), outputPath, cancellationToken)
                            .ConfigureAwait(false);
                    case "error":
                        return UpscaleResult.Failure(UpscaleError.ServerRejected, "서버에서 작업이 실패했습니다: " + Text(root, "error"));
                    case "cancelled" or "canceled":
                        return UpscaleResult.Failure(UpscaleError.Canceled, "서버에서 작업이 취소됐습니다.");
                    case "queued" or "running":
                        // Task.Delay throws when the token is cancelled, and the first catch turns
                        // that into a Canceled result.
                        await Task.Delay(PollInterval, cancellationToken).ConfigureAwait(false);
                        break;
                    default:
                        return UpscaleResult.Failure(UpscaleError.InvalidResponse, "알 수 없는 작업 상태: " + status);
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Because of the filter, only the caller's own cancellation counts as Canceled. An
            // HttpClient timeout also throws TaskCanceledException, but with the token unset, so
            // it skips this catch and becomes NetworkFailure below.
            return UpscaleResult.Failure(UpscaleError.Canceled, "업스케일을 취소했습니다.");
        }
        catch (JsonException exception)
        {
            return UpscaleResult.Failure(UpscaleError.InvalidResponse, "서버 응답을 읽지 못했습니다: " + exception.Message);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            // Reached by connection failures and by timeouts that the caller's token did not
            // cause.
            return UpscaleResult.Failure(UpscaleError.NetworkFailure, exception.Message);
        }
    }

    private async Task<UpscaleResult> DownloadAsync(Uri address, string outputPath, CancellationToken cancellationToken)
    {
        using var request = Request(HttpMethod.Get, address, _apiKey);
        // ResponseHeadersRead returns as soon as the headers arrive, so the body streams straight
        // into the file instead of being buffered in memory first.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            return await RejectedAsync(UpscaleError.DownloadFailed, response, cancellationToken).ConfigureAwait(false);
        }

        try
        {
            await using var input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            // File.Create overwrites any file already at outputPath.
            await using var output = File.Create(outputPath);
            await input.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
        }
        catch (HttpIOException exception)
        {
            // HttpIOException derives from IOException, so this catch must stay before the next
            // one. A body cut off mid-stream leaves a partial file, which is removed and reported
            // as DownloadFailed rather than WriteFailure.
            File.Delete(outputPath);
            return UpscaleResult.Failure(UpscaleError.DownloadFailed, exception.Message);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return UpscaleResult.Failure(UpscaleError.WriteFailure, exception.Message);
        }

        // Both streams are disposed by the end of the try block, so the file is complete when its
        // path is returned.
        return UpscaleResult.Success(outputPath);
    }

    private static MultipartFormDataContent Form(Stream source, string fileName, UpscaleRequestOptions options)
    {
        // Numbers use the invariant culture, so a scale of 1.5 goes out as "1.5", not "1,5",
        // whatever the machine's locale.
        var form = new MultipartFormDataContent();
        form.Add(new StreamContent(source), "file", fileName);
        Add("model", options.ModelId);
        Add("scale", options.Scale.ToString(CultureInfo.InvariantCulture));
        Add("output_format", options.OutputFormat);
        Add("quality", options.Quality.ToString(CultureInfo.InvariantCulture));
        Add("concurrency", options.Concurrency.ToString(CultureInfo.InvariantCulture));
        // Sent as the enum member's name, lowercased.
        Add("archive_compression", options.ArchiveCompression.ToString().ToLowerInvariant());
        // Written out as "true"/"false" because bool.ToString gives "True"/"False".
        Add("restore_face", options.RestoreFace ? "true" : "false");
        Add("enhance_texture", options.EnhanceTexture ? "true" : "false");
        Add("face_fidelity", options.FaceFidelity.ToString(CultureInfo.InvariantCulture));
        Add("texture_strength", options.TextureStrength.ToString(CultureInfo.InvariantCulture));
        return form;

        void Add(string name, string value) => form.Add(new StringContent(value), name);
    }

    /// <summary>"HTTP 413 Payload Too Large: …" — the code first, so the retry rule can read it.</summary>
    private static async Task<UpscaleResult> RejectedAsync(UpscaleError error, HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // The body is read even on a refusal so the server's own reason travels with the failure.
        var body = (await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false)).Trim();
        var detail = $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}";
        // Example: a 413 with an empty body gives "HTTP 413 Payload Too Large". A trimmed body
        // longer than 300 characters is cut to its first 300.
        return UpscaleResult.Failure(error, body.Length == 0 ? detail : detail + ": " + (body.Length <= 300 ? body : body[..300]));
    }

    /// <summary>
    /// Anything other than a string property of an object, such as null or a number, reads as
    /// empty, so a partial status reply does not throw here.
    /// </summary>
    private static string Text(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object
        && element.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? string.Empty
            : string.Empty;

    /// <summary>
    /// Likewise 0 when the property is missing or is not a JSON number; "percent": "50" sent as a
    /// string counts as 0.
    /// </summary>
    private static double Number(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object
        && element.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.Number
            ? value.GetDouble()
            : 0d;
}
