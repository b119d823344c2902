using System.Text.Json;
using System.Text.Json.Serialization;
using XView.Core.Filing;

namespace XView.App.Settings;

/// <summary>책 정리: 네 개의 보낼 곳 슬롯과 삭제 방식.</summary>
public sealed record FilingPreferences
{
    /// <summary>The normalizer keeps exactly four slots, whatever the file holds.</summary>
    public IReadOnlyList<FilingSlot> Slots { get; set; } = [];

    [JsonConverter(typeof(LenientEnumConverter<BookDeleteMode>))]
    public BookDeleteMode DeleteMode { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Unknown { get; set; }
}
