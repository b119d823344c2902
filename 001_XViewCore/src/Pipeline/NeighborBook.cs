namespace XView.Core.Pipeline;

/// <summary>One neighboring artifact as geometry only: path and artifact-page offset.</summary>
/// <remarks>
/// No decoder, payload stream, <c>IPageSource</c> instance, or decoder-derived total
/// belongs here.
/// </remarks>
public readonly record struct NeighborBook(string Path, int Offset);
