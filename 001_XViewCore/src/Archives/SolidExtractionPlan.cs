namespace XView.Core.Archives;

/// <summary>
/// What to extract from a solid archive, and where. Built once by the source; forwarding
/// sources share the plan by reference rather than copying it.
/// </summary>
internal sealed class SolidExtractionPlan
{
    /// <summary>Every requested entry key, members first, then pages, then sidecars.</summary>
    public required IReadOnlyDictionary<string, int> SlotByKey { get; init; }

    /// <summary>Slots <c>0..PageSlotCount</c> are medium slots; the rest are sidecars.</summary>
    public required int PageSlotCount { get; init; }

    /// <summary>
    /// Page slots plus sidecar slots. The extractor marks every slot below this value that is still
    /// missing.
    /// </summary>
    public required int SlotCount { get; init; }

    /// <summary>
    /// The per-entry cap passed to the entry reader while it inflates an entry.
    /// </summary>
    public required long MaxEntryBytes { get; init; }

    /// <summary>
    /// The denominator for byte progress. It is compared against bytes stored, and those include
    /// sidecar entries.
    /// </summary>
    public required long TotalPageBytes { get; init; }
}
