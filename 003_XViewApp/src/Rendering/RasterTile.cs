namespace XView.App.Rendering;

using XView.Abstractions;
using XView.Core.Raster;
using XView.Render.Backend;
using XView.Render.Viewport;

/// <summary>one <see cref="RasterRegion"/> of a page, resident on the GPU</summary>
/// <remarks>
/// a tile owns its texture. it is created on the render thread (the only one that talks to a device)
/// and disposed on the same thread.
/// </remarks>
internal sealed class RasterTile : IDisposable
{
    private readonly ITexture _texture;

    public RasterTile(ITexture ownedTexture, int levelIndex, in RasterRegion region, in RasterLevel level, PageDimensions fullSize, bool isPreview = false)
    {
        ArgumentNullException.ThrowIfNull(ownedTexture);

        _texture = ownedTexture;
        LevelIndex = levelIndex;
        Region = region;
        IsPreview = isPreview;

        // The scale maps level pixels to page coordinates. For a 4000-wide page and a 1000-wide
        // level the scale is 4, so a region at X 250 starts at content X 1000. Max(1, …) guards an
        // empty level.
        var scaleX = (double)fullSize.Width / Math.Max(1, level.Size.Width);
        var scaleY = (double)fullSize.Height / Math.Max(1, level.Size.Height);

        ContentX = (float)(region.X * scaleX);
        ContentY = (float)(region.Y * scaleY);
        ContentWidth = (float)(region.Width * scaleX);
        ContentHeight = (float)(region.Height * scaleY);
    }

    public int LevelIndex { get; }

    public RasterRegion Region { get; }

    /// <remarks>
    /// a progressive step short of the full image. it is shown until the full answer replaces it, but
    /// never kept for reuse.
    /// </remarks>
    public bool IsPreview { get; }

    /// <summary>the region this tile covers, in the page's own coordinates</summary>
    public float ContentX { get; }

    public float ContentY { get; }

    public float ContentWidth { get; }

    public float ContentHeight { get; }

    /// <summary>what the budget is measured in</summary>
    public long ByteLength => _texture.ByteLength;

    public bool IsLost => _texture.IsLost;

    /// <remarks>a preview is never taken back out of the dictionary: it is what will be overwritten</remarks>
    public bool IsReusable => !IsLost && !IsPreview;

    public bool CanSatisfy(in RasterRegionPlan plan)
        => IsReusable && RasterRegionPlanner.Satisfies(LevelIndex, Region, plan);

    public void Draw(IRenderBackend backend, in ViewportTransform transform, in DrawOptions options)
    {
        ArgumentNullException.ThrowIfNull(backend);

        var destination = transform.ToViewRect(ContentX, ContentY, ContentWidth, ContentHeight);
        // A destination that is off screen or has zero size is skipped.
        if (destination.IsEmpty)
        {
            return;
        }

        // The texture holds exactly the region, so all of it is drawn.
        var source = NormalizedRect.Full;
        backend.Draw(_texture, ref destination, ref source, in options);
    }

    /// <summary>
    /// The tile owns its texture, so disposing the tile releases it.
    /// </summary>
    public void Dispose() => _texture.Dispose();
}
