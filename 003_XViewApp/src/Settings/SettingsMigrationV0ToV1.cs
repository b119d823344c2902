using System;
using System.Text.Json.Nodes;

namespace XView.App.Settings;

/// <summary>schemaVersion 도입(v0→v1).</summary>
/// <remarks>
/// v0 파일에는 schemaVersion 칸이 없었다. 필드 구성은 v1 까지 바뀌지 않았으므로
/// 칸 하나를 붙이는 것이 전부다.
/// </remarks>
public sealed class SettingsMigrationV0ToV1 : ISettingsMigration
{
    /// <inheritdoc />
    public int FromVersion => 0;

    /// <inheritdoc />
    public void Apply(JsonObject document)
    {
        ArgumentNullException.ThrowIfNull(document);

        // Assigns version 1 directly; the migrator then checks that the version rose from 0.
        document[SettingsMigrator.SchemaVersionProperty] = 1;
    }
}
