namespace XView.App.Diagnostics;

/// <summary>
/// Keeps the persisted diagnostic log bounded without ever losing the last run.
///
/// <para>
/// Rotation happens at exactly one kind of moment: when a record is about to be
/// written to a file that has grown past <see cref="MaxBytes"/>. Rotating on write
/// asks the actual question, which is whether the current file still has room,
/// instead of archiving perfectly healthy logs on every launch.
/// </para>
/// </summary>
internal static class DiagnosticLogRotation
{
    /// <summary>
    /// 4&#160;MiB. A session that outruns this simply keeps one overwritten
    /// generation rather than growing without limit.
    /// </summary>
    internal const long MaxBytes = 4L << 20;

    /// <summary>
    /// Where the preserved run lives: the same file name with <c>.1</c> in front of
    /// the extension (<c>diagnostic.log</c> → <c>diagnostic.1.log</c>).
    /// </summary>
    /// <remarks>
    /// Not <c>diagnostic.log.1</c>. The bundle exporter collects <c>*.log</c>, and a
    /// suffix written after the extension would take the previous run out of the
    /// bundle.
    /// </remarks>
    internal static string PreviousPathFor(string path)
        => Path.Combine(
            Path.GetDirectoryName(path) ?? string.Empty,
            Path.GetFileNameWithoutExtension(path) + ".1" + Path.GetExtension(path));

    /// <summary>
    /// Preserves the current run if — and only if — it has outgrown the budget.
    /// </summary>
    /// <returns><see langword="true"/> when the current file was rotated out.</returns>
    /// <remarks>
    /// The whole thing is one <c>File.Move</c> with <c>overwrite: true</c>, replacing
    /// the previous generation in a single step.
    /// </remarks>
    internal static bool RotateIfLarge(string path, long maxBytes)
    {
        try
        {
            var info = new FileInfo(path);
            // A missing file is not an error. A file of exactly maxBytes (4L << 20 = 4,194,304
            // bytes) is rotated, because the comparison is strictly less-than.
            if (!info.Exists || info.Length < maxBytes)
                return false;

            // overwrite: true replaces any older generation, so at most two files exist: the live
            // log and diagnostic.1.log.
            File.Move(path, PreviousPathFor(path), overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Rotation is housekeeping for a diagnostic. A lock held by a tool
            // reading the old file must never be the reason a record is lost.
            return false;
        }
    }
}
