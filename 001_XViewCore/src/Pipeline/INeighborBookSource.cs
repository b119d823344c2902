namespace XView.Core.Pipeline;

/// <summary>
/// Read access to the nearest books beside the one in the window, for the prefetch policy.
/// </summary>
/// <remarks>
/// <para>
/// Kept an interface rather than the library service itself for two reasons: the policy is a pure
/// function the tests run without a filesystem, and it is the one place that needs a
/// <b>bound</b> — it asks for the few nearest books, never for the whole folder, because nothing
/// it could do with that much is worth a walk of it.
/// </para>
/// <para>
/// <see cref="GetNeighbors"/> therefore returns at most what the caller's buffer holds and never
/// throws: no neighbors is an answer, a listing that failed is also an answer (nothing to
/// prefetch), and the open that actually needed the folder still sees the real error.
/// </para>
/// </remarks>
public interface INeighborBookSource
{
    /// <summary>
    /// Fills <paramref name="destination"/> with the books adjacent to the open one and returns
    /// how many it wrote.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <paramref name="maxDistance"/> counts books, not pages: <c>1</c> yields the immediate next
    /// and previous books, <c>2</c> also yields the two beyond them.
    /// </para>
    /// <para>
    /// Ordered nearest-first.
    /// </para>
    /// </remarks>
    int GetNeighbors(int maxDistance, Span<NeighborBook> destination);
}
