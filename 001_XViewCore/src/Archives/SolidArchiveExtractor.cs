using System.Buffers;
using System.Runtime.CompilerServices;
using SharpCompress.Readers;
using XView.Abstractions;

namespace XView.Core.Archives;

/// <remarks>
/// On failure before the pass completes, the store is partially filled: callers already read
/// what was extracted and must only go on to mark the remaining pages
/// <see cref="SourceError.Corrupt" />. Every page up to the first damaged entry is still
/// real.
/// </remarks>
internal static class SolidArchiveExtractor
{
    /// <summary>
    /// Runs a single forward pass over a solid archive, which must be read in order, and writes
    /// each requested entry into its slot in the store. It returns an error result for expected
    /// archive failures and lets any other exception propagate.
    /// </summary>
    public static async ValueTask<PrepareResult> ExtractAsync(
        ArchiveFormat format,
        string path,
        OpenOptions options,
        SolidExtractionPlan plan,
        SpillStore store,
        IProgress<PrepareProgress> progress,
        CancellationToken ct)
    {
        // These checks run before the archive is opened, so a null argument never leaves an open
        // archive behind.
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(store);

        SharpCompress.Archives.IArchive? archive = null;

        try
        {
            archive = ArchiveReaderFactory.Open(format, path, in options);

            using IReader reader = archive.ExtractAllEntries();
            // Cancellation is not one of the expected failures, so it propagates after the finally
            // block has disposed the archive.
            await DrainAsync(reader, plan, store, progress, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ArchiveFailureMap.IsExpected(ex))
        {
            // The store keeps every slot filled before the failure; the caller marks the rest
            // unreadable.
            return new PrepareResult(ArchiveFailureMap.ToSourceError(ex), ex.Message);
        }
        finally
        {
            // Null when the open itself threw.
            archive?.Dispose();
        }

        // A clean pass over every entry still leaves a page whose entry is absent.
        for (int slot = 0; slot < plan.SlotCount; slot++)
        {
            if (!store.IsFilled(slot))
            {
                store.MarkFailed(slot, SourceError.Corrupt);
            }
        }

        // Reached only after a full pass, so every slot is now filled, either with bytes or with
        // an error.
        return PrepareResult.Ok;
    }

    private static async ValueTask DrainAsync(
        IReader reader,
        SolidExtractionPlan plan,
        SpillStore store,
        IProgress<PrepareProgress> progress,
        CancellationToken ct)
    {
        // This counts the leading run of page slots that are filled, not the number of entries
        // seen so far.
        int ready = 0;

        while (reader.MoveToNextEntry())
        {
            // Checked once per entry, so one large entry is not interrupted here between reads.
            ct.ThrowIfCancellationRequested();

            if (reader.Entry.IsDirectory)
            {
                continue;
            }

            string? key = reader.Entry.Key;

            // Keys are normalized to forward slashes, so a key written with backslashes still
            // matches the plan.
            if (key is null || key.Length == 0
                || !plan.SlotByKey.TryGetValue(key.Replace('\\', '/'), out int slot))
            {
                continue;   // not requested: skipped without being inflated into memory
            }

            using (Stream entryStream = reader.OpenEntryStream())
            {
                ArchiveReadOutcome outcome =
                    ArchiveEntryReader.ReadAll(entryStream, reader.Entry.Size, plan.MaxEntryBytes, ct);

                if (outcome.IsSuccess)
                {
                    await store.AppendAsync(slot, outcome.Buffer.AsMemory(0, outcome.Length), ct)
                        .ConfigureAwait(false);
                }
                else
                {
                    store.MarkFailed(slot, outcome.Error);
                }
            }

            // A failed page still counts as filled, so one bad page does not stop the frontier.
            ready = Advance(store, plan.PageSlotCount, ready);
            progress?.Report(new PrepareProgress(ready, plan.PageSlotCount, store.BytesStored, plan.TotalPageBytes));
        }
    }

    /// <summary>The frontier over page slots: how far decode may proceed.</summary>
    private static int Advance(SpillStore store, int pageSlotCount, int ready)
    {
        // If slot 2 fills before slot 1, the frontier stays at 1 until slot 1 fills, then jumps to
        // 3.
        while (ready < pageSlotCount && store.IsFilled(ready))
        {
            ready++;
        }

        return ready;
    }
}
