namespace XView.Core.Geo;

/// <summary>
/// Reads a GeoTIFF key-value pair out of the GeoKeyDirectory tag's contents.
/// </summary>
/// <remarks>
/// A key is an identifier and not a byte offset — hence a linear scan of the
/// entries rather than an index — and only a key stored inline as a single
/// short is readable; a key whose value sits in another tag is not.
/// </remarks>
internal static class GeoKeyDirectory
{
    /// <summary>The header is KeyDirectoryVersion, KeyRevision, MinorRevision, NumberOfKeys: four shorts.</summary>
    private const int HeaderLength = 4;

    /// <summary>Each entry is KeyID, TIFFTagLocation, Count, Value_Offset: four shorts.</summary>
    private const int EntryLength = 4;

    /// <summary>KeyDirectoryVersion, then KeyRevision, MinorRevision; NumberOfKeys is the fourth.</summary>
    private const int KeyCountIndex = 3;

    /// <summary>
    /// Reads one key's value, the inline value of a key stored in place.
    /// </summary>
    /// <param name="directory">The directory entries, the header included.</param>
    /// <param name="keyId">The well-known key identifier.</param>
    /// <param name="value">Receives the value when the key is an inline short.</param>
    /// <returns>True when the key is stored inline; otherwise the caller keeps its default.</returns>
    /// <remarks>
    /// A key falling in an entry that the tag does not hold fits in none and reads
    /// as naturally absent rather than as an error: a truncated directory then
    /// differs from a missing key not at all, which is what a reader with no use
    /// for a partial value wants.
    /// </remarks>
    public static bool TryGetValue(ReadOnlySpan<ushort> directory, int keyId, out int value)
    {
        value = 0;
        if (directory.Length < HeaderLength)
        {
            return false;
        }

        // The declared key count can exceed what the tag left room for, so only
        // the entries that are actually complete are looked at.
        var declared = directory[KeyCountIndex];
        // Only whole entries count: a directory of 4 + 10 shorts holds 2 complete entries even if
        // it declares 5.
        var complete = (directory.Length - HeaderLength) / EntryLength;
        var keys = Math.Min(declared, complete);

        for (var i = 0; i < keys; i++)
        {
            var entry = HeaderLength + (i * EntryLength);
            // The first entry with this ID wins; a later entry with the same ID is never read.
            if (directory[entry] != keyId)
            {
                continue;
            }

            // TIFFTagLocation 0 with Count 1 is the rule for an inline short.
            if (directory[entry + 1] != 0 || directory[entry + 2] != 1)
            {
                return false;
            }

            value = directory[entry + 3];
            return true;
        }

        return false;
    }
}
