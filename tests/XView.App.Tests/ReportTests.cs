using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using XView.App.Diagnostics;
using XView.Stubs.ReportServer;

namespace XView.App.Tests;

public class ReportTests
{
    [Fact]
    public async Task FeedbackWithTheServersKeyComesBackWithTheServersReceipt()
    {
        string folder = Directory.CreateTempSubdirectory("xview-report-").FullName;
        // A new key on every run is shared only by this server and client, so an accepted upload
        // shows the client sent the key it was given.
        string key = Guid.NewGuid().ToString("N");
        await using WebApplication server = await StartAsync(key, Path.Combine(folder, "store"));
        string log = Path.Combine(folder, "diagnostic.log");
        File.WriteAllText(log, "[t] open detail=a.cbz");
        try
        {
            using var api = new XViewReportApi(key, Loopback(server));

            // The log is passed both as the log and as an attachment, which is why two stored
            // files end in diagnostic.log.
            var result = await api.UploadLogAsync(log, "페이지가 안 넘어가요", [log]);

            string stored = Path.Combine(folder, "store", result.ReceiptId);
            using var fields = JsonDocument.Parse(File.ReadAllText(Path.Combine(stored, "report.json")));
            Assert.Equal("ManualLog", fields.RootElement.GetProperty("type").GetString());
            Assert.Equal("페이지가 안 넘어가요", fields.RootElement.GetProperty("message").GetString());
            Assert.Equal(2, Directory.GetFiles(stored, "*diagnostic.log").Length);
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public void WithoutTheProductKeyThereIsNoKeyToSendWith() => Assert.Null(ReportProductKey.Resolve());

    private static async Task<WebApplication> StartAsync(string key, string store)
    {
        // Port 0 lets the system choose a free port. The real address is read from server.Urls
        // once the server has started.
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
