using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace XView.App.Settings;

/// <summary>설정 문서를 지금 버전까지 올린다.</summary>
/// <remarks>
/// 마이그레이션은 한 단계씩 돌며, 매 단계가 버전 칸을 올려야 한다.
/// 지금 버전보다 새 파일은 건드리지 않는다.
/// </remarks>
public sealed class SettingsMigrator
{
    /// <summary>버전 칸 이름. 되쓸 파일에도 이 이름으로 남는다.</summary>
    public const string SchemaVersionProperty = "schemaVersion";

    readonly ISettingsMigration[] _migrations;

    /// <summary>
    /// 등록된 마이그레이션으로 만든다.
    /// </summary>
    /// <param name="migrations">마이그레이션 모음. 올리기는 앞→뒤로 차례대로 돈다.</param>
    public SettingsMigrator(IEnumerable<ISettingsMigration> migrations)
    {
        ArgumentNullException.ThrowIfNull(migrations);
        _migrations = migrations.ToArray();
    }

    /// <summary>이 앱에 붙은 마이그레이션 체인.</summary>
    public static SettingsMigrator Default { get; } = new(
    [
        new SettingsMigrationV0ToV1(),
        new SettingsMigrationV1ToV2()
    ]);

    /// <summary>문서가 담고 온 버전. 버전 칸이 없으면(v0) <c>0</c>.</summary>
    public static int ReadVersion(JsonObject document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // A missing, non-numeric, non-integer or negative version counts as 0, so such a file goes
        // through the whole chain.
        return document.TryGetPropertyValue(SchemaVersionProperty, out JsonNode? node) && node is not null
            && node.GetValueKind() == System.Text.Json.JsonValueKind.Number
            && node.AsValue().TryGetValue(out int version) && version >= 0
                ? version
                : 0;
    }

    /// <summary>문서를 지금 버전 모양까지 올린다.</summary>
    /// <returns>올린 뒤 문서의 버전.</returns>
    /// <exception cref="NotSupportedException">
    /// 다음 칸을 올리는 마이그레이션이 없거나 올리지 못함.
    /// </exception>
    public int Migrate(JsonObject document)
    {
        ArgumentNullException.ThrowIfNull(document);
        int version = ReadVersion(document);
        // The target version 2 must match the last registered step; a file already at 2 or newer
        // returns unchanged.
        while (version < AppSettings.CurrentSchemaVersion)
        {
            // Steps are looked up by FromVersion, so their order in the list does not matter; a
            // gap in the chain throws.
            ISettingsMigration step = Find(version) ?? throw new NotSupportedException(
                $"설정 스키마 v{version} 에서 v{version + 1} 로 올리는 마이그레이션이 없다.");
            step.Apply(document);

            int next = ReadVersion(document);
            // A step that leaves the version equal or lower would repeat forever, so it is treated
            // as a failure.
            if (next <= version)
            {
                // 도는 마이그레이션은 끝나지 않는 일로 바꾸지 않는다.
                throw new NotSupportedException($"설정 스키마 마이그레이션 v{version} 이 버전을 올리지 않았다.");
            }

            version = next;
        }

        return version;
    }

    /// <summary>
    /// The first migration with a matching FromVersion wins if two are registered for the same
    /// version.
    /// </summary>
    ISettingsMigration? Find(int fromVersion)
    {
        for (int index = 0; index < _migrations.Length; index++)
        {
            if (_migrations[index].FromVersion == fromVersion)
            {
                return _migrations[index];
            }
        }

        return null;
    }
}
