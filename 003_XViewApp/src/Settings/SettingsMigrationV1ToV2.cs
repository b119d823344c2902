using System;
using System.Text.Json.Nodes;

namespace XView.App.Settings;

/// <summary>단일 폴더에서 슬롯 모음으로(v1→v2).</summary>
/// <remarks>
/// <para>
/// v1 의 <c>destinationFolder</c> 가 슬롯 0 이 되고 나머지 칸은 빈 자리다.
/// <c>filing</c> 안의 값이 비어 있지 않으면 그것이, 아니면 문서 맨 위의 값이 쓰인다.
/// </para>
/// <para>
/// <c>filing.slots</c> 가 이미 배열이면 건드리지 않는다. 옮기지 않은 칸은 지우지 않고
/// 파일에 남긴다.
/// </para>
/// </remarks>
public sealed class SettingsMigrationV1ToV2 : ISettingsMigration
{
    const string LegacyDestinationProperty = "destinationFolder";
    const string FilingProperty = "filing";
    const string SlotsProperty = "slots";

    /// <inheritdoc />
    public int FromVersion => 1;

    /// <inheritdoc />
    public void Apply(JsonObject document)
    {
        ArgumentNullException.ThrowIfNull(document);

        // A missing or non-object filing value is replaced with a fresh object, so the slots can
        // always be written.
        if (document[FilingProperty] is not JsonObject filing)
        {
            filing = new JsonObject();
            document[FilingProperty] = filing;
        }

        // An existing slots array is left as is, which makes this step harmless to run on an
        // already migrated file.
        if (filing[SlotsProperty] is not JsonArray)
        {
            filing[SlotsProperty] = BuildSlots(ReadLegacyFolder(document, filing));
        }

        document[SettingsMigrator.SchemaVersionProperty] = 2;
    }

    /// <summary>슬롯 0 자리만 옛 폴더로 채우고 나머지는 빈 채 만든다.</summary>
    static JsonArray BuildSlots(string folder)
    {
        // Always four slots; for example folder "D:\\in" gives slot 0 = "D:\\in" and slots 1 to 3
        // with empty folder and label.
        JsonNode?[] slots = new JsonNode?[4];
        for (int slot = 0; slot < slots.Length; slot++)
        {
            slots[slot] = new JsonObject
            {
                ["folder"] = slot == 0 ? folder : string.Empty,
                ["label"] = string.Empty
            };
        }
        return new JsonArray(slots);
    }

    /// <summary>원본 폴더를 읽는다 — <c>filing</c> 안의 값이 비어 있지 않으면 그것이 이긴다.</summary>
    static string ReadLegacyFolder(JsonObject document, JsonObject filing)
    {
        string? nested = ReadString(filing, LegacyDestinationProperty);
        // An empty nested value counts as missing, so the top-level value is used; if both are
        // absent the slot gets an empty folder.
        return string.IsNullOrEmpty(nested)
            ? ReadString(document, LegacyDestinationProperty) ?? string.Empty
            : nested;
    }

    static string? ReadString(JsonObject owner, string name)
    {
        if (!owner.TryGetPropertyValue(name, out JsonNode? node) || node is null)
        {
            return null;
        }

        // Numbers, booleans and other non-string values are read as missing instead of being
        // converted to text.
        return node.GetValueKind() == System.Text.Json.JsonValueKind.String
            && node.AsValue().TryGetValue(out string? text)
                ? text
                : null;
    }
}
