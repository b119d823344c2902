using System;

namespace XView.Abstractions;

/// <summary>Progress notification emitted whenever one page becomes available in a new tier.</summary>
public readonly record struct PageReadyEvent(
    int Index,
    PageAvailability Availability,
    PageDimensions ReadySize,
    PageDimensions SourceSize,
    DecodeError Error);
