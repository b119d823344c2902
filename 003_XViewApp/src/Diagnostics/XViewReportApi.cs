/*
 * Wraps one report client, set up once with a fixed endpoint, product name, assembly version and
 * product key, and exposes typed uploads that forward to its SendAsync. Critical uploads always
 * attach the critical log under local application data, manual-log uploads attach a caller-given
 * file, and feedback sends no log. Each kind has an overload that passes image paths through.
 * Dispose releases the client.
 */
using ZalnoRel.Report.Client;

namespace XView.App.Diagnostics;

public sealed class XViewReportApi : IDisposable {
    private static readonly Uri Endpoint = new("https://reports.example/report-api/");
    private readonly ReportClient _client;

    public XViewReportApi(string productKey, HttpClient? httpClient = null) {
        ArgumentException.ThrowIfNullOrWhiteSpace(productKey);
        _client = new ReportClient(new ReportClientOptions {
            Endpoint = Endpoint,
            Product = "xview",
            Version = typeof(XViewReportApi).Assembly.GetName().Version?.ToString(3) ?? "unknown",
            ProductKey = productKey
        }, httpClient);
    }

    public Task<ReportResult> UploadCriticalLogAsync(string? userMessage = null, CancellationToken cancellationToken = default)
        => _client.SendAsync(userMessage, CriticalLogPath, cancellationToken, ReportRequestType.Critical);

    public Task<ReportResult> UploadCriticalLogAsync(string? userMessage, IReadOnlyList<string>? imageFilePaths, CancellationToken cancellationToken = default)
        => _client.SendAsync(userMessage, CriticalLogPath, cancellationToken, ReportRequestType.Critical, imageFilePaths);

    /// <summary>
    /// A blank path is rejected here, before anything reaches the client.
    /// </summary>
    public Task<ReportResult> UploadLogAsync(string logFilePath, string? userMessage = null, CancellationToken cancellationToken = default) {
        ArgumentException.ThrowIfNullOrWhiteSpace(logFilePath);
        return _client.SendAsync(userMessage, logFilePath, cancellationToken, ReportRequestType.ManualLog);
    }

    public Task<ReportResult> UploadLogAsync(string logFilePath, string? userMessage, IReadOnlyList<string>? imageFilePaths, CancellationToken cancellationToken = default) {
        ArgumentException.ThrowIfNullOrWhiteSpace(logFilePath);
        return _client.SendAsync(userMessage, logFilePath, cancellationToken, ReportRequestType.ManualLog, imageFilePaths);
    }

    /// <summary>
    /// The message must be non-blank because feedback sends no log path.
    /// </summary>
    public Task<ReportResult> UploadFeedbackAsync(string userMessage, CancellationToken cancellationToken = default) {
        ArgumentException.ThrowIfNullOrWhiteSpace(userMessage);
        return _client.SendAsync(userMessage, logPath: null, cancellationToken, ReportRequestType.Manual);
    }

    public Task<ReportResult> UploadFeedbackAsync(string userMessage, IReadOnlyList<string>? imageFilePaths, CancellationToken cancellationToken = default)
        => _client.SendAsync(userMessage, logPath: null, cancellationToken, ReportRequestType.Manual, imageFilePaths);

    public void Dispose() => _client.Dispose();

    /// <summary>
    /// Rebuilt on each read as xview/critical.xlogb under the user's local application data folder,
    /// so both critical overloads send the same file.
    /// </summary>
    internal static string CriticalLogPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "xview", "critical.xlogb");
}
