using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace XView.App.Settings;

/// <summary>최근 연 책 한 항목.</summary>
public sealed record RecentBook
{
    /// <summary>books.db 경로. 비면 이 항목은 쓸모가 없다.</summary>
    public string Path { get; set; } = string.Empty;

    /// <summary>마지막으로 펼친 쪽(면) — 단면이면 페이지, 양면이면 교차, 0 부터.</summary>
    public int PageIndex { get; set; }

    /// <summary>마지막으로 연 시각. 메뉴는 이 순서로 보인다.</summary>
    public DateTimeOffset LastOpenedUtc { get; set; }

    /// <summary>모르는 칸 — 다시 쓸 때 잃지 않는다.</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Unknown { get; set; }
}
