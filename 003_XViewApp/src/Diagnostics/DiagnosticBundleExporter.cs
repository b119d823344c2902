using System.IO.Compression;
using Windows.Storage;

namespace XView.App.Diagnostics;

/// <summary>
/// Zips the diagnostic logs and build stamp into a user-chosen file — the one step
/// a user can be walked through safely over a screen-share, because it produces a
/// file to attach rather than changing any setting.
/// </summary>
internal static class DiagnosticBundleExporter
{
    /// <summary>
    /// Writes the bundle to <paramref name="destination"/> and returns how many log
    /// files made it in. Only `*.log` is collected: the directory holds a few other
    /// files too, and a bundle that grabbed everything would turn an innocent
    /// folder into a confusing one.
    /// </summary>
    internal static async Task<int> ExportAsync(StorageFile destination, CancellationToken ct)
    {
        // A null destination is rejected before any log flushing or file access happens.
        ArgumentNullException.ThrowIfNull(destination);

        // Let pending log writes finish first, so the zip holds a complete picture.
        await OpenDiagnosticLog.FlushAsync(ct).ConfigureAwait(false);

        // This must be the same folder the diagnostic log writes to, or the bundle silently
        // collects nothing.
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "xview");
        // If the folder does not exist, the bundle holds only build-info.txt and the method
        // returns 0.
        var logs = await Task.Run(() => Directory.Exists(root) ? Directory.GetFiles(root, "*.log") : Array.Empty<string>(), ct)
            .ConfigureAwait(false);

        await using var output = await destination.OpenStreamForWriteAsync().ConfigureAwait(false);
        // The picked file may already exist and be longer than the new zip; truncating it keeps
        // stale trailing bytes from corrupting the archive.
        output.SetLength(0);
        // The output stream is closed by its own using, declared earlier, so the archive is
        // disposed first and writes its central directory while the stream is still open.
        using var archive = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true);

        foreach (var path in logs)
        {
            // Cancellation is checked between files, so a cancelled export stops before starting
            // the next entry.
            ct.ThrowIfCancellationRequested();
            var entry = archive.CreateEntry(Path.GetFileName(path), CompressionLevel.Fastest);
            await using var sink = await entry.OpenAsync(ct).ConfigureAwait(false);
            // Sharing Write and Delete lets the logger keep appending, or rotate the file, while
            // it is being copied.
            await using var source = new FileStream(
                path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete,
                bufferSize: 16384, useAsync: true);
            await source.CopyToAsync(sink, ct).ConfigureAwait(false);
        }

        var stamp = archive.CreateEntry("build-info.txt", CompressionLevel.Fastest);
        await using (var sink = await stamp.OpenAsync(ct).ConfigureAwait(false))
        await using (var writer = new StreamWriter(sink, new System.Text.UTF8Encoding(false)))
        {
            await writer.WriteLineAsync(BuildStamp.Line.AsMemory(), ct).ConfigureAwait(false);
            await writer.WriteLineAsync($".NET {Environment.Version}".AsMemory(), ct).ConfigureAwait(false);
            await writer.WriteLineAsync($"Windows {Environment.OSVersion.Version}".AsMemory(), ct).ConfigureAwait(false);
        }

        // This counts log files only; build-info.txt is not included.
        return logs.Length;
    }
}
