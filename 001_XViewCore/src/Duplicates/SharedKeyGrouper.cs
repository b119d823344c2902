namespace XView.Core.Duplicates;

/// <summary>
/// Buckets items by a key and keeps only the keys that two or more items share.
/// </summary>
internal static class SharedKeyGrouper
{
    /// <summary>
    /// Groups <paramref name="items"/> by <paramref name="keyOf"/>. Groups come in the order their
    /// key first appears and hold their items in input order, so the same listing always groups
    /// the same way.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<T>> Group<T, TKey>(List<T> items, Func<T, TKey> keyOf)
        where TKey : notnull
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(keyOf);

        var buckets = new Dictionary<TKey, List<T>>();
        // The order of first appearance; a Dictionary alone does not promise one.
        var order = new List<List<T>>();
        for (int i = 0; i < items.Count; i++)
        {
            TKey key = keyOf(items[i]);
            if (!buckets.TryGetValue(key, out List<T>? bucket))
            {
                bucket = [];
                buckets.Add(key, bucket);
                order.Add(bucket);
            }
            bucket.Add(items[i]);
        }

        var shared = new List<IReadOnlyList<T>>();
        for (int i = 0; i < order.Count; i++)
        {
            // A key held by one item alone has nothing to match.
            if (order[i].Count >= 2)
            {
                shared.Add(order[i]);
            }
        }
        return shared;
    }
}
