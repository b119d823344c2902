using System.Text.Json;

namespace XView.App.Upscale;

/// <summary>
/// The server's model list: <c>GET {endpoint}/models</c> →
/// <c>[{"id", "name", "description", "custom"}]</c>, with the key as in
/// <see cref="RemoteUpscaleEngine"/>.
/// </summary>
internal sealed class UpscaleModelCatalogClient
{
    private readonly HttpClient _http;

    internal UpscaleModelCatalogClient(HttpClient http)
    {
        _http = http;
    }

    /// <summary>
    /// Throws HttpRequestException for a refusal or no connection, TaskCanceledException on
    /// timeout and InvalidDataException when the body is not a model list.
    /// </summary>
    internal async Task<UpscaleModelInfo[]> ListAsync(Uri endpoint, string apiKey)
    {
        using var request = RemoteUpscaleEngine.Request(HttpMethod.Get, RemoteUpscaleEngine.Address(endpoint, "models"), apiKey);
        using var response = await _http.SendAsync(request).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        try
        {
            using var document = JsonDocument.Parse(text);
            if (document.RootElement.ValueKind != JsonValueKind.Array)
            {
                throw new InvalidDataException("모델 목록이 배열이 아닙니다.");
            }

            var models = new List<UpscaleModelInfo>();
            foreach (var item in document.RootElement.EnumerateArray())
            {
                var id = Text(item, "id");
                // A model without an id could never be requested, so it is not offered.
                if (id.Length == 0)
                {
                    continue;
                }

                var name = Text(item, "name");
                models.Add(new UpscaleModelInfo(
                    id,
                    name.Length == 0 ? id : name,
                    Text(item, "description"),
                    item.ValueKind == JsonValueKind.Object
                    && item.TryGetProperty("custom", out var custom)
                    && custom.ValueKind == JsonValueKind.True));
            }

            return models.ToArray();
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("모델 목록을 읽지 못했습니다: " + exception.Message, exception);
        }
    }

    private static string Text(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object
        && element.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.String
            ? value.GetString()?.Trim() ?? string.Empty
            : string.Empty;
}
