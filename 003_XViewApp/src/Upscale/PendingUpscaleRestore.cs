/*
 * Turns a saved pending upscale comparison into restorable state after checking it against the
 * file system. TryCreate is the only way to build an instance. It rejects the record when the
 * original file is gone or no result file remains, reporting a message through failure. Otherwise
 * it normalizes the indexes so they fit the surviving results.
 */
using System;
using System.IO;
using System.Linq;
using XView.App.Settings;

namespace XView.App.Upscale;

/// <summary>닫기 전에 보존한 AI 업스케일 비교 상태를 검증해 복원용으로 준비한다.</summary>
internal sealed class PendingUpscaleRestore
{
    private PendingUpscaleRestore(
        string originalPath,
        UpscaleComparisonResult[] results,
        bool canReplaceOriginal,
        int originalPageIndex,
        int selectedResultIndex,
        string archiveEntryName)
    {
        OriginalPath = originalPath;
        Results = results;
        CanReplaceOriginal = canReplaceOriginal;
        OriginalPageIndex = originalPageIndex;
        SelectedResultIndex = selectedResultIndex;
        ArchiveEntryName = archiveEntryName;
    }

    internal string OriginalPath { get; }
    internal UpscaleComparisonResult[] Results { get; }
    internal bool CanReplaceOriginal { get; }
    internal int OriginalPageIndex { get; }
    internal int SelectedResultIndex { get; }
    internal string ArchiveEntryName { get; }

    internal static PendingUpscaleRestore? TryCreate(
        PendingUpscaleComparison pending,
        out string? failure)
    {
        ArgumentNullException.ThrowIfNull(pending);

        if (string.IsNullOrWhiteSpace(pending.OriginalPath)
            || !File.Exists(pending.OriginalPath))
        {
            failure = "지난 AI 업스케일 원본 파일이 없어 결과 선택 기록을 정리했습니다.";
            return null;
        }

        // Results whose model id or path is blank, or whose file no longer exists, are dropped; a
        // null list counts as empty.
        var results = (pending.Results ?? Array.Empty<PendingUpscaleResult>())
            .Where(static result =>
                result is not null
                    && !string.IsNullOrWhiteSpace(result.ModelId)
                    && !string.IsNullOrWhiteSpace(result.Path)
                    && File.Exists(result.Path))
            .Select(static result => new UpscaleComparisonResult(result.ModelId, result.Path))
            .ToArray();
        if (results.Length == 0)
        {
            failure = "지난 AI 업스케일 결과 파일이 없어 선택 기록을 정리했습니다.";
            return null;
        }

        // Indexes are clamped against the filtered list: with two surviving results, a saved
        // selection of 5 becomes 1 and -3 becomes 0; a negative page index becomes 0.
        failure = null;
        return new PendingUpscaleRestore(
            pending.OriginalPath,
            results,
            pending.CanReplaceOriginal,
            Math.Max(0, pending.OriginalPageIndex),
            Math.Clamp(pending.SelectedResultIndex, 0, results.Length - 1),
            pending.ArchiveEntryName ?? string.Empty);
    }
}
