using XView.Abstractions;

namespace XView.App.Rendering;

/// <summary>
/// The per-page size index, copied out of the provider so that advancing a page does not
/// ask it for every page's size every frame.
/// </summary>
/// <remarks>
/// <para>
/// This reads nothing until the provider's size revision or page count changes.
/// </para>
/// </remarks>
internal sealed class PageSizeSnapshot
{
    private PageSizeInfo[] _sizes = [];
    private int _count;
    /// <summary>
    /// MinValue as "never synced" forces the first Sync to read even when the provider's revision
    /// is zero.
    /// </summary>
    private int _revision = int.MinValue;

    /// <summary>Number of times the snapshot has been refreshed.</summary>
    public int RefreshCount { get; private set; }

    /// <summary>Number of valid pages in <see cref="Sizes"/>.</summary>
    public int Count => _count;
    public int Revision => _revision;
    public ReadOnlySpan<PageSizeInfo> Sizes => _sizes.AsSpan(0, _count);

    /// <summary>Refresh when the provider publishes new metadata, so a late deferred result is
    /// picked up on a later frame.</summary>
    /// <returns><see langword="true"/> when the snapshot changed.</returns>
    public bool Sync(IPageProvider provider)
    {
        ArgumentNullException.ThrowIfNull(provider);

        var revision = provider.SizeRevision;
        // Page count is checked too, because pages can be added without a size revision change.
        if (revision == _revision && _count == provider.PageCount)
        {
            return false;
        }

        var total = Math.Max(0, provider.PageCount);
        // The buffer only grows, so a smaller book reuses the larger array and Count bounds the
        // valid part.
        if (_sizes.Length < total)
        {
            _sizes = new PageSizeInfo[total];
        }

        // The provider may fill fewer than total entries; only the returned count is exposed.
        _count = provider.GetPageSizes(0, _sizes.AsSpan(0, total));
        _revision = revision;
        RefreshCount++;
        return true;
    }

    public void Clear()
    {
        // The array is kept for reuse, and resetting the revision forces the next Sync to read.
        _count = 0;
        _revision = int.MinValue;
    }
}
