using System;

namespace XView.Core.Zip;

/// <summary>Absolute-offset reads that never disturb the shared cursor of the one opened handle.</summary>
internal static class OffsetBlockReader
{
    /// <summary>Fills <paramref name="buffer"/> from <paramref name="offset"/>, returning how many bytes the stream held.</summary>
    /// <remarks>
    /// A single positional read is allowed to return fewer bytes than asked, so this loops until the buffer is full
    /// or the stream ends. The return value is the honest count: callers compare it against the structure they expect.
    /// </remarks>
    public static async System.Threading.Tasks.ValueTask<int> FillAsync(Microsoft.Win32.SafeHandles.SafeFileHandle handle, Memory<byte> buffer, long offset, System.Threading.CancellationToken ct)
    {
        var total = 0;
        while (total < buffer.Length) {
            // RandomAccess reads at an absolute offset, so other readers of the same handle keep
            // their own position.
            var read = await System.IO.RandomAccess.ReadAsync(handle, buffer[total..], offset + total, ct).ConfigureAwait(false);
            // Zero means end of file; the partial count is returned and not treated as an error.
            if (read <= 0) {
                break;
            }
            total += read;
        }
        return total;
    }
}
