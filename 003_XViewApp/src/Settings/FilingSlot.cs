using System.Text.Json;
using System.Text.Json.Serialization;

namespace XView.App.Settings;

/// <summary>슬롯 하나: 보낼 폴더와 짧은 표기. 빈 폴더는 비어 있는 슬롯이다.</summary>
public sealed record FilingSlot
{
    public string Folder { get; set; } = string.Empty;

    public string Label { get; set; } = string.Empty;

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Unknown { get; set; }
}
