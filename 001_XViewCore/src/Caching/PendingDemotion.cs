using XView.Abstractions;

namespace XView.Core.Caching;

/// <summary>
/// 축소 대기열의 한 칸 — 축소 세대의 키와 아직 줄이지 않은 원판.
/// </summary>
/// <remarks>
/// The queue owns <see cref="Source"/> until <see cref="PixelDemoter.Reduce"/> or
/// <see cref="PixelDemoter.DiscardPending"/> releases it; an empty slot holds null.
/// </remarks>
internal readonly record struct PendingDemotion(
    PixelKey Key,
    PixelBuffer? Source,
    PixelEntryInfo Info,
    bool EverLeased);
