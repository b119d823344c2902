namespace XView.Core.Caching;

/// <summary>
/// Why a decode is being held.
/// </summary>
/// <remarks>
/// The eviction floor assures the viewport alone against far larger caches and that is the
/// right assurance — but it is not the *how*. Left to LRU alone, a wide jump
/// (<c>Go(+9999)</c>) decodes a run of maximum-fit speculative pages before the viewport and
/// each, being later, evicts a viewport page: the floor keeps ten, but the run prefetched at
/// that distance is better kept than the ten it pushes out.
///
/// A speculative hold is therefore admitted only when there is room for it *beside* what the
/// caller already holds, and is the first thing reclaimed when there is not — ahead of retained
/// pages as well as behind, since the caller has already decided those are spare. Visible holds
/// are never refused and never displaced by a speculative one.
/// </remarks>
internal enum LeaseIntent : byte
{
    /// <summary>The page is on screen, or is what the user has just asked for.</summary>
    Visible = 0,

    /// <summary>Ahead/behind warm-up and background prepare: useful, but expendable.</summary>
    Speculative = 1,
}
