using System.Buffers.Binary;

namespace XView.Core.Zip;

/// <summary>
/// The reflected CRC-32 gzip stores for an entry (RFC 1952 &#xA7;2.3.1), computed slicing-by-8.
/// </summary>
internal static class Crc32
{
    /// <summary>The reflected form of the CRC-32 generator polynomial, 0x04C11DB7.</summary>
    private const uint Polynomial = 0xEDB8_8320;

    /// <summary>
    /// Slicing-by-8: eight 256-entry tables, so each step consumes eight bytes with eight independent
    /// lookups instead of eight dependent ones.
    /// </summary>
    private const int SliceCount = 8;

    // Type-initialised, so `ComputeManaged` can use it unconditionally.
    private static readonly uint[] Table = CreateTable();

    public static uint Compute(ReadOnlySpan<byte> data)
    {
        // Use libdeflate's CRC when the native library is loaded; fall back to the managed
        // slicing-by-8 only when the native bridge is unavailable.
        if (!LibDeflateBackend.IsAvailable)
            return ComputeManaged(data);

        return NativeInflate.Crc32(data);
    }

    /// <summary>
    /// The managed path yields 0 for an empty span, because the initial 0xFFFFFFFF is inverted
    /// straight back.
    /// </summary>
    public static uint ComputeManaged(ReadOnlySpan<byte> data)
    {
        uint[] table = Table;
        uint crc = 0xFFFF_FFFFu;
        int index = 0;

        while (data.Length - index >= SliceCount)
        {
            // One 8-byte step: fold the CRC into the first four bytes (little-endian) and look up all eight
            // bytes in their respective tables. The second word enters unmodified.
            uint one = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(index)) ^ crc;
            uint two = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(index + 4));

            // Table 7 takes the first byte because its contribution still has seven more bytes to
            // pass through. The last byte uses table 0.
            crc = table[(7 * 256) + (int)(one & 0xFF)] ^
                  table[(6 * 256) + (int)((one >> 8) & 0xFF)] ^
                  table[(5 * 256) + (int)((one >> 16) & 0xFF)] ^
                  table[(4 * 256) + (int)(one >> 24)] ^
                  table[(3 * 256) + (int)(two & 0xFF)] ^
                  table[(2 * 256) + (int)((two >> 8) & 0xFF)] ^
                  table[(1 * 256) + (int)((two >> 16) & 0xFF)] ^
                  table[(int)(two >> 24)];

            index += SliceCount;
        }

        // The 0-7 leftover bytes go one at a time. For example, 13 bytes run one 8-byte step and
        // then five of these.
        for (; index < data.Length; index++)
            crc = table[(int)((crc ^ data[index]) & 0xFF)] ^ (crc >> 8);

        return ~crc;
    }

    private static uint[] CreateTable()
    {
        uint[] table = new uint[SliceCount * 256];

        // Table 0 is the classic byte table: the polynomial feedback for one byte, eight times.
        for (uint i = 0; i < 256; i++)
        {
            uint crc = i;
            for (int bit = 0; bit < 8; bit++)
                crc = (crc >> 1) ^ (Polynomial & (uint)-(int)(crc & 1));
            table[i] = crc;
        }

        // Table k advances a CRC whose low byte is i by a further k bytes of zeros, which is how one
        // 32-bit lookup can stand in for many single-byte steps.
        for (int i = 0; i < 256; i++)
        {
            uint crc = table[i];
            for (int slice = 1; slice < SliceCount; slice++)
            {
                // Each entry extends the previous table's entry by one zero byte through table 0,
                // so table 0 must be complete before this loop starts.
                crc = table[(int)(crc & 0xFF)] ^ (crc >> 8);
                table[(slice * 256) + i] = crc;
            }
        }

        return table;
    }
}
