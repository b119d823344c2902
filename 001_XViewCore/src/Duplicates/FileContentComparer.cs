using System.Buffers;

namespace XView.Core.Duplicates;

/// <summary>
/// Compares two files byte for byte, from the start, right before one of them is erased.
/// </summary>
internal static class FileContentComparer
{
    private const int ChunkBytes = 64 << 10;

    /// <summary>
    /// Grades the pair. Anything but <see cref="ContentMatch.Identical"/> means the pair must stay.
    /// </summary>
    /// <param name="keepPath">The copy that stays.</param>
    /// <param name="removePath">The copy that would go.</param>
    /// <param name="onRead">Told how many bytes of each file every compared chunk held.</param>
    /// <param name="ct">Observed between chunks; cancellation throws.</param>
    public static ContentMatch Compare(string keepPath, string removePath, Action<int>? onRead, CancellationToken ct)
    {
        byte[] keepBuffer = ArrayPool<byte>.Shared.Rent(ChunkBytes);
        byte[] removeBuffer = ArrayPool<byte>.Shared.Rent(ChunkBytes);
        try
        {
            // Asked before any bytes: a file reached twice is always "equal" to itself, and
            // erasing one name would erase the only copy.
            if (string.Equals(Resolve(keepPath), Resolve(removePath), StringComparison.OrdinalIgnoreCase))
            {
                return File.Exists(keepPath) ? ContentMatch.SameFile : ContentMatch.Missing;
            }

            // Share is Read: another reader may hold either file, a writer may not.
            using var keep = new FileStream(keepPath, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 0, FileOptions.SequentialScan);
            using var remove = new FileStream(removePath, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 0, FileOptions.SequentialScan);
            if (keep.Length != remove.Length)
            {
                return ContentMatch.Different;
            }

            while (true)
            {
                ct.ThrowIfCancellationRequested();
                int a = keep.ReadAtLeast(keepBuffer.AsSpan(0, ChunkBytes), ChunkBytes, throwOnEndOfStream: false);
                int b = remove.ReadAtLeast(removeBuffer.AsSpan(0, ChunkBytes), ChunkBytes, throwOnEndOfStream: false);
                // Unequal counts mean one file changed length while it was read.
                if (a != b || !keepBuffer.AsSpan(0, a).SequenceEqual(removeBuffer.AsSpan(0, b)))
                {
                    return ContentMatch.Different;
                }
                if (a == 0)
                {
                    return ContentMatch.Identical;
                }
                onRead?.Invoke(a);
            }
        }
        catch (FileNotFoundException)
        {
            return ContentMatch.Missing;
        }
        catch (DirectoryNotFoundException)
        {
            return ContentMatch.Missing;
        }
        catch (UnauthorizedAccessException)
        {
            return ContentMatch.AccessDenied;
        }
        catch (IOException)
        {
            // A sharing violation, or a read that another hand made fail.
            return ContentMatch.Locked;
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(keepBuffer);
            ArrayPool<byte>.Shared.Return(removeBuffer);
        }
    }

    /// <summary>
    /// The path with its folder link (a junction) and its own link followed to their final targets.
    /// </summary>
    private static string Resolve(string path)
    {
        string full = Path.GetFullPath(path);
        string? folder = Path.GetDirectoryName(full);
        if (folder != null && new DirectoryInfo(folder).ResolveLinkTarget(returnFinalTarget: true) is { } folderTarget)
        {
            full = Path.Combine(folderTarget.FullName, Path.GetFileName(full));
        }
        return Path.TrimEndingDirectorySeparator(new FileInfo(full).ResolveLinkTarget(returnFinalTarget: true)?.FullName ?? full);
    }
}
