// Stand-in for the maker's report client library (ZalnoRel.Report.Client), which no package
// registry serves. Written from its callers in the App (Diagnostics/XViewReportApi.cs,
// AppXaml.cs, Dialogs/FeedbackDialog.xaml.cs): it really posts the report to the configured
// endpoint and returns the server's receipt. The wire format is this stand-in's own.
using System.Net.Http.Headers;
using System.Text.Json;

namespace ZalnoRel.Report.Client;

/// <summary>What a report carries beside the user's message.</summary>
public enum ReportRequestType
{
    /// <summary>The message (and images) only.</summary>
    Manual,

    /// <summary>With a diagnostic log the user chose to attach.</summary>
    ManualLog,

    /// <summary>With the critical log written by <see cref="CriticalLogFile"/>.</summary>
    Critical,
}

public sealed class ReportClientOptions
{
    /// <summary>The report API's base address; reports are posted to "reports" under it.</summary>
    public required Uri Endpoint { get; init; }

    public required string Product { get; init; }

    public required string Version { get; init; }

    /// <summary>The product's key; the server refuses a report without a valid one.</summary>
    public required string ProductKey { get; init; }
}

/// <summary>The server's answer: the receipt id the user can quote.</summary>
public sealed record ReportResult(string ReceiptId);

public sealed class ReportClient : IDisposable
{
    internal const string ProductKeyHeader = "X-Product-Key";

    private readonly ReportClientOptions _options;
    private readonly HttpClient _http;
    private readonly bool _ownsHttp;

    /// <param name="httpClient">Used as given and left open; null makes the client own one.</param>
    public ReportClient(ReportClientOptions options, HttpClient? httpClient)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(options.Endpoint);
        ArgumentException.ThrowIfNullOrWhiteSpace(options.ProductKey);
        _options = options;
        _ownsHttp = httpClient is null;
        _http = httpClient ?? new HttpClient();
    }

    /// <summary>
    /// Posts one report as multipart form data. Files are read before anything is sent, so a
    /// missing or unreadable log fails with <see cref="FileNotFoundException"/> or
    /// <see cref="UnauthorizedAccessException"/> without a request; a refusal by the server is an
    /// <see cref="HttpRequestException"/> carrying its status code.
    /// </summary>
    public async Task<ReportResult> SendAsync(string? userMessage, string? logPath, CancellationToken cancellationToken,
        ReportRequestType type, IReadOnlyList<string>? imageFilePaths = null)
    {
        using var form = new MultipartFormDataContent
        {
            { new StringContent(_options.Product), "product" },
            { new StringContent(_options.Version), "version" },
            { new StringContent(type.ToString()), "type" },
        };
        if (userMessage is not null)
        {
            form.Add(new StringContent(userMessage), "message");
        }

        if (logPath is not null)
        {
            form.Add(await ReadFileAsync(logPath, cancellationToken).ConfigureAwait(false), "log", Path.GetFileName(logPath));
        }

        foreach (string image in imageFilePaths ?? [])
        {
            form.Add(await ReadFileAsync(image, cancellationToken).ConfigureAwait(false), "image", Path.GetFileName(image));
        }

        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_options.Endpoint, "reports")) { Content = form };
        request.Headers.Add(ProductKeyHeader, _options.ProductKey);
        using HttpResponseMessage response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        await using Stream body = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using JsonDocument answer = await JsonDocument.ParseAsync(body, cancellationToken: cancellationToken).ConfigureAwait(false);
        return answer.RootElement.ValueKind == JsonValueKind.Object
            && answer.RootElement.TryGetProperty("receiptId", out JsonElement receipt)
            && receipt.GetString() is { Length: > 0 } receiptId
                ? new ReportResult(receiptId)
                : throw new InvalidDataException("The report server answered without a receipt id.");
    }

    private static async Task<ByteArrayContent> ReadFileAsync(string path, CancellationToken cancellationToken)
    {
        var content = new ByteArrayContent(await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false));
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        return content;
    }

    public void Dispose()
    {
        if (_ownsHttp)
        {
            _http.Dispose();
        }
    }
}
