using System.Text.Json.Serialization;

namespace XView.App.Settings;

// Source-gen declaration for AppSettings. The App project owns the
// records it serializes (see AppSettings.cs).
[JsonSerializable(typeof(AppSettings))]
[JsonSourceGenerationOptions(
    WriteIndented = true,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    GenerationMode = JsonSourceGenerationMode.Metadata)]
internal sealed partial class AppSettingsJsonContext : JsonSerializerContext;
