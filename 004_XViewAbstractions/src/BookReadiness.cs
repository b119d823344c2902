using System;
using System.Linq;

namespace XView.Abstractions;

/// <summary>Open progress for a book, distinct from metadata scan status.</summary>
public readonly record struct BookReadiness(
    BookReadyState State,
    int PagesReady,
    int PagesTotal,
    long BytesDone,
    long BytesTotal)
{
    /// <summary>BytesDone / BytesTotal; 0 when BytesTotal is unknown (0).</summary>
    public double Progress => BytesTotal > 0 ? (double)BytesDone / BytesTotal : 0.0;

    /// <summary>True unless the book failed to open.</summary>
    public bool IsUsable => State != BookReadyState.Failed;
}
