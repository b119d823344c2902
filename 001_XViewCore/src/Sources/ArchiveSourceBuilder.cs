/*
 * Turns a finished inspection into an OpenResult without touching the disk itself. Failed or
 * incomplete inspections, oversized totals, empty page lists and fully encrypted books without a
 * password are all rejected before any source is created. Solid archives then get a slot plan and
 * a SpillStore for SolidArchivePageSource, and other archives get a reader pool for
 * NonSolidArchivePageSource.
 */
using XView.Abstractions;
using XView.Core.Archives;

namespace XView.Core.Sources;

/// <summary>
/// 검사 결과에서 소스를 만든다. 디스크 권한자가 아니므로 파일 시스템에 닿지 않고,
/// 조립에만 달린 오류를 스냅샷 검사 뒤로 미루지 않도록 기동 전에 분기로 끊는다.
/// </summary>
internal static class ArchiveSourceBuilder
{
    /// <summary>사이드 파일(ComicInfo.xml) 하나의 상한. 명세서 기본값 8 MiB.</summary>
    private const long MaxSideFileBytes = 8L * 1024 * 1024;

    /// <summary>비-솔리드 경로 리더 풀 크기의 상한. 시작 시점 CPU 수에 맞춘다.</summary>
    private const int MaxPooledReaders = 32;

    public static OpenResult Build(
        BookId id, ArchiveFormat format, string path, in OpenOptions options, ArchiveInspection inspection)
    {
        ArgumentNullException.ThrowIfNull(inspection);

        // The inspection's own error and detail are passed through unchanged.
        if (!inspection.IsSuccess)
        {
            return OpenResult.Fail(inspection.Error, inspection.Detail);
        }

        if (!inspection.IsComplete)
        {
            return OpenResult.Fail(OpenError.Corrupt, "후속 볼륨이 없거나 아카이브가 잘렸습니다");
        }

        var limits = SourceOpenLimits.From(in options);
        var pages = ArchivePageListBuilder.Build(inspection.Entries);

        // When several checks fail, the error reported follows this order: size first, then
        // emptiness, then password.
        if (pages.TotalUncompressedBytes > limits.MaxTotalBytes)
        {
            return OpenResult.Fail(OpenError.TooLarge, "압축 해제 총 크기가 방어 한도를 넘습니다");
        }

        if (pages.Pages.Length == 0)
        {
            return OpenResult.Fail(OpenError.Empty, "이미지 엔트리가 0장입니다");
        }

        // A password is demanded only when every page is encrypted; a partly encrypted archive
        // opens without one.
        if (pages.IsFullyEncrypted && string.IsNullOrEmpty(options.Password))
        {
            return OpenResult.Fail(OpenError.PasswordRequired, "모든 페이지가 암호화되어 있습니다");
        }

        return inspection.IsSolid
            ? BuildSolid(id, format, path, in options, pages, inspection, in limits)
            : BuildRandomAccess(id, format, path, in options, pages, in limits);
    }

    private static OpenResult BuildSolid(
        BookId id, ArchiveFormat format, string path, in OpenOptions options, ArchivePageList pages,
        ArchiveInspection inspection, in SourceOpenLimits limits)
    {
        var plan = BuildPlan(pages, inspection, in limits);
        SpillStore? store = null;

        try
        {
            store = new SpillStore(plan.SlotCount);

            var source = new SolidArchivePageSource(id, format, path, in options, pages, plan, store);
            // Once the source owns the store, clearing the local stops the finally block from
            // disposing it; the store is disposed only if the constructor threw.
            store = null;

            return OpenResult.Ok(source);
        }
        catch (IOException ex)
        {
            return OpenResult.Fail(OpenError.IoFailure, ex.Message);
        }
        catch (UnauthorizedAccessException ex)
        {
            return OpenResult.Fail(OpenError.AccessDenied, ex.Message);
        }
        finally
        {
            store?.Dispose();
        }
    }

    private static OpenResult BuildRandomAccess(
        BookId id, ArchiveFormat format, string path, in OpenOptions options, ArchivePageList pages,
        in SourceOpenLimits limits)
    {
        // The pool size follows the CPU count within 2 to 32: 1 CPU gives 2 readers, 8 gives 8,
        // and 64 gives 32.
        var capacity = Math.Clamp(Environment.ProcessorCount, 2, MaxPooledReaders);
        var pool = new ArchiveReaderPool(format, path, in options, capacity);

        return OpenResult.Ok(new NonSolidArchivePageSource(id, pool, pages, limits.MaxEntryBytes));
    }

    private static SolidExtractionPlan BuildPlan(ArchivePageList pages, ArchiveInspection inspection, in SourceOpenLimits limits)
    {
        // Page slots are numbered 0 to n-1 in page order; TryAdd keeps the first index when a key
        // repeats.
        var slots = new Dictionary<string, int>(StringComparer.Ordinal);

        for (var i = 0; i < pages.EntryKeys.Length; i++)
        {
            slots.TryAdd(pages.EntryKeys[i], i);
        }

        var pageSlotCount = pages.EntryKeys.Length;
        var next = pageSlotCount;

        // Side-file slots are chosen from every inspected entry, not from pages.SideFileKeys.
        foreach (var entry in inspection.Entries)
        {
            // Entries with a negative size or larger than MaxSideFileBytes get no slot.
            if (entry.IsDirectory || entry.Size < 0 || entry.Size > MaxSideFileBytes)
            {
                continue;
            }

            if (slots.ContainsKey(entry.Key) || ImageEntryClassifier.IsImageName(entry.Key.AsSpan()))
            {
                // 이미 슬롯이 있는 키와 이미지 엔트리는 사이드 파일 슬롯에 올리지 않는다.
                continue;
            }

            // Side-file slots continue after the page slots: with 3 pages, ComicInfo.xml gets slot
            // 3 and SlotCount becomes 4.
            slots[entry.Key] = next++;
        }

        return new SolidExtractionPlan
        {
            SlotByKey = slots,
            PageSlotCount = pageSlotCount,
            SlotCount = next,
            MaxEntryBytes = limits.MaxEntryBytes,
            TotalPageBytes = pages.TotalUncompressedBytes
        };
    }
}
