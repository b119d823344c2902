namespace XView.Abstractions;

/// <summary>Immutable metadata for a single page (read-only probe; no content decode).</summary>
public readonly record struct PageSizeInfo(
    PageDimensions Size,
    PageSizeConfidence Confidence,
    PageTraits Traits,
    NormalizedRect ContentBounds);
