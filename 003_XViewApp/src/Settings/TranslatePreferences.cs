/*
 * Holds translation settings: a service endpoint with its default, and a save mode read through a
 * lenient enum converter.
 */
using System.Text.Json.Serialization;
using XView.App.Translate;

namespace XView.App.Settings;

public sealed record TranslatePreferences
{
    public const string DefaultEndpoint = "http://203.0.113.10:8777/api/v1";

    public string Endpoint { get; set; } = DefaultEndpoint;

    [JsonConverter(typeof(LenientEnumConverter<TranslateSaveMode>))]
    public TranslateSaveMode SaveMode { get; set; }
}
