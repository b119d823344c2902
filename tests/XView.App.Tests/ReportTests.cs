using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using XView.App.Diagnostics;
using XView.Stubs.ReportServer;

namespace XView.App.Tests;

// One class: both tests set the process-wide product key variable.
public class ReportTests
{
    private const string KeyVariable = "ZALNOREL_REPORT_PRODUCT_KEY";

    [Fact]
    public async Task FeedbackWithTheKeyFromTheEnvironmentComesBackWithTheServersReceipt()
    {
        string folder = Directory.CreateTempSubdirectory("xview-report-").FullName;
        string key = Guid.NewGuid().ToString("N");
        await using WebApplication server = await StartAsync(key, Path.Combine(folder, "store"));
        string log = Path.Combine(folder, "diagnostic.log");
        File.WriteAllText(log, "[t] open detail=a.cbz");
        Environment.SetEnvironmentVariable(KeyVariable, key);
        try
        {
            using var api = new XViewReportApi(ReportProductKey.Resolve()!, Loopback(server));

            var result = await api.UploadLogAsync(log, "페이지가 안 넘어가요", [log]);

            string stored = Path.Combine(folder, "store", result.ReceiptId);
            using var fields = JsonDocument.Parse(File.ReadAllText(Path.Combine(stored, "report.json")));
            Assert.Equal("ManualLog", fields.RootElement.GetProperty("type").GetString());
            Assert.Equal("페이지가 안 넘어가요", fields.RootElement.GetProperty("message").GetString());
            Assert.Equal(2, Directory.GetFiles(stored, "*diagnostic.log").Length);
        }
        finally
        {
            Environment.SetEnvironmentVariable(KeyVariable, null);
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public async Task WithoutTheProductKeyNothingIsSent()
    {
        Environment.SetEnvironmentVariable(KeyVariable, null);
        Assert.Null(ReportProductKey.Resolve());
        Assert.ThrowsAny<ArgumentException>(() => new XViewReportApi(" "));

        // A client holding another key is refused by the server.
        string folder = Directory.CreateTempSubdirectory("xview-report-").FullName;
        try
        {
            await using WebApplication server = await StartAsync("the-servers-key", folder);
            using var api = new XViewReportApi("another-key", Loopback(server));
            var refused = await Assert.ThrowsAsync<HttpRequestException>(() => api.UploadFeedbackAsync("hello"));
            Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
            Assert.Empty(Directory.GetDirectories(folder));
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    private static async Task<WebApplication> StartAsync(string key, string store)
    {
        WebApplication server = ReportStandIn.Create("http://127.0.0.1:0", key, store);
        await server.StartAsync();
        return server;
    }

    /// <summary>
    /// The App's report endpoint is a placeholder host; this client sends its requests to the
    /// stand-in on 127.0.0.1 instead, path and all.
    /// </summary>
    private static HttpClient Loopback(WebApplication server) =>
        new(new ToStandIn(new Uri(server.Urls.First())));

    private sealed class ToStandIn(Uri server) : DelegatingHandler(new HttpClientHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            request.RequestUri = new Uri(server, request.RequestUri!.PathAndQuery);
            return base.SendAsync(request, ct);
        }
    }
}
