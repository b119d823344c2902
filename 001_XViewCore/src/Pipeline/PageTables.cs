namespace XView.Core.Pipeline;

/// <summary>
/// The value snapshot based on sizes, states and ready events.
/// </summary>
internal sealed record PageTables(PageSizeTable Sizes, PageStateTable States, ReadyEventRing Ready);
