using System;

namespace XView.Abstractions;

/// <summary>Immutable, serialization-friendly identity for a specific page within a book.</summary>
public readonly record struct PageRef(BookId Book, int Index)
{
    /// <summary>
    /// Formats as the book's own string, a hash sign, then the page index.
    /// </summary>
    public override string ToString() => $"{Book}#{Index}";
}
