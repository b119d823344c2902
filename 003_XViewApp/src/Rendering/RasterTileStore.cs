namespace XView.App.Rendering;

using System.Diagnostics.CodeAnalysis;

/// <summary>the tiles a document has kept, so turning a page back does not decode it again</summary>
/// <remarks>
/// without this every return to a region is a fresh read. a tile is dropped only by the budget, a
/// document that is gone, or a device that was lost.
///
/// the bytes are measured by the texture's own size, not by the staging buffer a decode happened to
/// return, since a pooled buffer is routinely larger than the region it holds.
///
/// it belongs to one surface and is used only on the render thread, the one on which its textures are
/// disposed.
/// </remarks>
internal sealed class RasterTileStore : IDisposable
{
    /// <remarks>the budget used when none is configured</remarks>
    public const long DefaultBudgetBytes = 192L << 20;

    private readonly List<RasterTile> _tiles = [];
    private long _bytesUsed;
    private long _evictionCount;

    public RasterTileStore(long budgetBytes)
    {
        // A zero budget is allowed. Put then disposes every tile that has a positive size.
        ArgumentOutOfRangeException.ThrowIfNegative(budgetBytes);
        BudgetBytes = budgetBytes;
    }

    public long BudgetBytes { get; }

    public long BytesUsed => _bytesUsed;

    public int Count => _tiles.Count;

    public long EvictionCount => _evictionCount;

    /// <remarks>taken out rather than lent out, so a tile never has two owners</remarks>
    public bool TryTake(in RasterRegionPlan plan, [NotNullWhen(true)] out RasterTile? tile)
    {
        // Tiles are scanned newest first, and lost tiles are pruned along the way.
        for (var index = _tiles.Count - 1; index >= 0; index--)
        {
            var candidate = _tiles[index];
            if (candidate.IsLost)
            {
                RemoveAt(index);
                candidate.Dispose();
                continue;
            }

            if (!candidate.CanSatisfy(plan))
            {
                continue;
            }

            RemoveAt(index);
            tile = candidate;
            return true;
        }

        tile = null;
        return false;
    }

    /// <remarks>
    /// a tile that could not be kept is disposed rather than handed back to a caller that has nowhere
    /// to put it, so its texture does not outlive the call.
    /// </remarks>
    public void Put(RasterTile? ownedTile)
    {
        if (ownedTile is null)
        {
            return;
        }

        // A tile larger than the whole budget is never kept, since keeping it would evict
        // everything else and still not fit.
        if (!ownedTile.IsReusable || ownedTile.ByteLength <= 0 || ownedTile.ByteLength > BudgetBytes)
        {
            ownedTile.Dispose();
            return;
        }

        // An older tile of the same level and region is replaced, so the list holds no duplicates.
        for (var index = _tiles.Count - 1; index >= 0; index--)
        {
            var existing = _tiles[index];
            if (existing.LevelIndex == ownedTile.LevelIndex && existing.Region == ownedTile.Region)
            {
                RemoveAt(index);
                existing.Dispose();
            }
        }

        _tiles.Add(ownedTile);
        _bytesUsed += ownedTile.ByteLength;

        // The new tile fits the budget on its own and sits last, so oldest-first eviction never
        // removes it.
        Trim();
    }

    public void Clear()
    {
        for (var index = 0; index < _tiles.Count; index++)
        {
            _tiles[index].Dispose();
        }

        _tiles.Clear();
        _bytesUsed = 0;
    }

    /// <remarks>called where a document, or the window holding it, is gone for good</remarks>
    public void Dispose() => Clear();

    private void Trim()
    {
        while (_bytesUsed > BudgetBytes && _tiles.Count > 0)
        {
            // Index 0 is the tile put in longest ago.
            var oldest = _tiles[0];
            RemoveAt(0);
            oldest.Dispose();
            _evictionCount++;
        }
    }

    private void RemoveAt(int index)
    {
        // The bytes are subtracted while the tile is still at its index.
        _bytesUsed -= _tiles[index].ByteLength;
        _tiles.RemoveAt(index);
    }
}
