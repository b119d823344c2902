using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

namespace XView.App.Translate;

/// <summary>
/// The translate server at <c>Translate.Endpoint</c>: one file up, the job polled, the result
/// down.
/// <list type="bullet">
/// <item><c>POST {endpoint}/jobs</c>, multipart <c>file</c> (an image, or a book as .zip) →
/// <c>{"id": "…"}</c></item>
/// <item><c>GET {endpoint}/jobs/{id}</c> → <c>{"status", "progress": {"done", "total"}, "error"}</c>
/// (<see cref="TranslateJobStatus.Parse"/>)</item>
/// <item><c>GET {endpoint}/jobs/{id}/result</c> → the translated file, named by
/// Content-Disposition or its media type</item>
/// </list>
/// The key goes as <c>Authorization: Bearer</c>.
/// </summary>
internal sealed class TranslateApiClient
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);

    private readonly HttpClient _http;
    private readonly Uri _endpoint;
    private readonly string _apiKey;

    internal TranslateApiClient(HttpClient http, Uri endpoint, string apiKey)
    {
        _http = http;
        _endpoint = new Uri(endpoint.AbsoluteUri.TrimEnd('/') + "/");
        _apiKey = apiKey ?? string.Empty;
    }

    /// <summary>
    /// Writes the result to <paramref name="outputBase"/> plus the extension the response names.
    /// Never throws for the server's or the network's failures: each becomes a
    /// <see cref="TranslateError"/>.
    /// </summary>
    internal async Task<TranslateResult> TranslateAsync(
        string uploadPath,
        string uploadName,
        string outputBase,
        string fallbackExtension,
        IProgress<TranslateJobStatus>? progress,
        CancellationToken cancellationToken)
    {
        try
        {
            FileStream source;
            try
            {
                source = File.OpenRead(uploadPath);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return TranslateResult.Failure(TranslateError.SourceUnavailable, exception.Message);
            }

            progress?.Report(new TranslateJobStatus(TranslateJobState.Unknown, "uploading", 0, 0, string.Empty));
            string id;
            using (source)
            using (var form = new MultipartFormDataContent { { new StreamContent(source), "file", uploadName } })
            using (var request = Request(HttpMethod.Post, "jobs"))
            {
                request.Content = form;
                using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    return await RefusedAsync(response, cancellationToken).ConfigureAwait(false);
                }

                using var created = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
                id = created.RootElement.ValueKind == JsonValueKind.Object
                     && created.RootElement.TryGetProperty("id", out var value)
                     && value.ValueKind == JsonValueKind.String
                    ? value.GetString() ?? string.Empty
                    : string.Empty;
                if (id.Length == 0)
                {
                    return TranslateResult.Failure(TranslateError.InvalidResponse, "서버가 작업 번호를 돌려주지 않았습니다.");
                }
            }

            var job = "jobs/" + Uri.EscapeDataString(id);
            while (true)
            {
                using var request = Request(HttpMethod.Get, job);
                using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    return await RefusedAsync(response, cancellationToken).ConfigureAwait(false);
                }

                using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
                var status = TranslateJobStatus.Parse(body.RootElement);
                progress?.Report(status);
                switch (status.State)
                {
                    case TranslateJobState.Done:
                        progress?.Report(new TranslateJobStatus(TranslateJobState.Unknown, "downloading", status.Done, status.Total, string.Empty));
                        return await DownloadAsync(job + "/result", outputBase, fallbackExtension, cancellationToken).ConfigureAwait(false);
                    case TranslateJobState.Error:
                        return TranslateResult.Failure(TranslateError.JobFailed, status.Error);
                    case TranslateJobState.Cancelled:
                        return TranslateResult.Failure(TranslateError.Canceled, "서버에서 작업이 취소됐습니다.");
                    case TranslateJobState.Unknown:
                        return TranslateResult.Failure(TranslateError.InvalidResponse, "알 수 없는 작업 상태: " + status.RawStatus);
                    default:
                        await Task.Delay(PollInterval, cancellationToken).ConfigureAwait(false);
                        break;
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return TranslateResult.Failure(TranslateError.Canceled, string.Empty);
        }
        catch (JsonException exception)
        {
            return TranslateResult.Failure(TranslateError.InvalidResponse, exception.Message);
        }
        catch (TaskCanceledException exception)
        {
            return TranslateResult.Failure(TranslateError.TimedOut, exception.Message);
        }
        catch (HttpRequestException exception)
        {
            return TranslateResult.Failure(TranslateError.Unreachable, exception.Message);
        }
    }

    private async Task<TranslateResult> DownloadAsync(string relative, string outputBase, string fallbackExtension, CancellationToken cancellationToken)
    {
        using var request = Request(HttpMethod.Get, relative);
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            return await RefusedAsync(response, cancellationToken).ConfigureAwait(false);
        }

        var headers = response.Content.Headers;
        var outputPath = outputBase + TranslateResultExtension.ForResponse(
            headers.ContentDisposition?.FileNameStar ?? headers.ContentDisposition?.FileName,
            headers.ContentType?.MediaType,
            fallbackExtension);
        try
        {
            await using var input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            await using var output = File.Create(outputPath);
            await input.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
        }
        catch (HttpIOException exception)
        {
            File.Delete(outputPath);
            return TranslateResult.Failure(TranslateError.Unreachable, exception.Message);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return TranslateResult.Failure(TranslateError.WriteFailure, exception.Message);
        }

        return TranslateResult.Success(outputPath);
    }

    private HttpRequestMessage Request(HttpMethod method, string relative)
    {
        var request = new HttpRequestMessage(method, new Uri(_endpoint, relative));
        if (!string.IsNullOrWhiteSpace(_apiKey))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey.Trim());
        }

        return request;
    }

    private static async Task<TranslateResult> RefusedAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var body = (await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false)).Trim();
        var detail = $"HTTP {(int)response.StatusCode}" + (body.Length == 0 ? string.Empty : " " + (body.Length <= 300 ? body : body[..300]));
        return TranslateResult.Failure(TranslateErrors.For(response.StatusCode), detail);
    }
}

/// <summary>How an HTTP refusal reads as a <see cref="TranslateError"/>.</summary>
internal static class TranslateErrors
{
    internal static TranslateError For(HttpStatusCode status) => (int)status switch
    {
        401 => TranslateError.Unauthorized,
        403 => TranslateError.Forbidden,
        404 => TranslateError.NotFound,
        408 => TranslateError.TimedOut,
        413 => TranslateError.TooLarge,
        >= 500 => TranslateError.ServerError,
        _ => TranslateError.Rejected,
    };
}
