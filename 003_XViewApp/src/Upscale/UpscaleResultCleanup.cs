namespace XView.App.Upscale;

using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// Best-effort removal of the copies a finished comparison wrote next to its source.
/// Kept apart from the window so the path arithmetic — the only part that can destroy the
/// wrong file — stays testable without constructing one.
/// </summary>
internal static class UpscaleResultCleanup
{
    /// <summary>
    /// Removes one result, but only when it cannot be the source itself. The source is
    /// user-owned and the result is ours, and nothing on disk keeps them apart.
    /// </summary>
    internal static bool DeleteOwnedResult(string originalPath, string resultPath, out string? failure)
    {
        try
        {
            // Both paths are made full before comparing, so a relative result path that names the
            // source itself is still caught.
            string sourcePath = Path.GetFullPath(originalPath);
            string target = Path.GetFullPath(resultPath);
            // The comparison ignores case because the file system is treated as case-insensitive;
            // differing only in case must not let the source be deleted.
            if (string.Equals(target, sourcePath, StringComparison.OrdinalIgnoreCase))
            {
                failure = "원본과 같은 경로라 삭제하지 않았습니다.";
                return false;
            }

            File.Delete(target);
            failure = null;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            failure = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Deletes every result a comparison produced and returns what could not be removed.
    /// </summary>
    internal static string[] DeleteOwnedResults(UpscaleComparison comparison)
    {
        ArgumentNullException.ThrowIfNull(comparison);

        // The source is resolved once up front; an invalid OriginalPath throws here rather than
        // being reported as a failure.
        string sourcePath = Path.GetFullPath(comparison.OriginalPath);
        List<string> failures = new();
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);

        foreach (UpscaleComparisonResult result in comparison.Results)
        {
            string target;
            try
            {
                target = Path.GetFullPath(result.Path);
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                // An unresolvable result path is reported as it was given, since no full path
                // exists for it.
                failures.Add(result.Path);
                continue;
            }

            // A result equal to the source is skipped silently rather than reported, and
            // duplicates are removed only once, so one file never shows up as two failures.
            if (string.Equals(target, sourcePath, StringComparison.OrdinalIgnoreCase) || !seen.Add(target))
            {
                continue;
            }

            if (!DeleteOwnedResult(sourcePath, target, out _))
            {
                failures.Add(target);
            }
        }

        return failures.ToArray();
    }
}
