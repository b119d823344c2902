using XView.Abstractions;

namespace XView.Core.Raster;

/// <summary>
/// A raster's levels and the bytes behind them.
/// </summary>
public interface IRasterReader : IDisposable
{
    /// <summary>Level 0's size: what <see cref="RasterPyramid.Levels"/> index 0 measures.</summary>
    PageDimensions FullSize { get; }

    /// <summary>
    /// Index 0 is FullSize. Every levelIndex passed to ReadRegion must index into these levels.
    /// </summary>
    RasterPyramid Levels { get; }

    /// <summary>
    /// One level's region. Aborts wholesale on any block failure or on cancellation — see
    /// <see cref="RasterReadResult"/> for why nothing partial is ever cached.
    /// </summary>
    RasterReadResult ReadRegion(int levelIndex, in RasterRegion region, IBufferPool pool, CancellationToken ct);
}
