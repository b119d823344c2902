using System.Globalization;

namespace XView.App.Diagnostics;

/// <summary>
/// Appends every interesting event to <c>%LOCALAPPDATA%\xview\diagnostic.log</c>.
///
/// <para>
/// It is meant to be read after the fact, so it is one-line-per-event, timestamped,
/// and keeps a single rotated generation of history rather than overwriting on
/// every launch.
/// </para>
///
/// <para>
/// Writing is fire-and-forget and never throws: diagnostics that can take the app
/// down are worse than no diagnostics at all.
/// </para>
/// </summary>
internal static class DiagnosticLog
{
    /// <summary>
    /// Serialises appends, so rotation and writing never interleave.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>
    /// The live path. Exposed so the window can surface it — a log nobody can find
    /// is one nobody attaches.
    /// </summary>
    internal static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "xview", "diagnostic.log");

    /// <summary>
    /// Records one event. Safe to call from any thread and from any point in the
    /// app's life.
    /// </summary>
    internal static void Write(string action, string detail)
    {
        // Invariant culture keeps the timestamp format the same on every machine; zzz records the
        // UTC offset, for example +09:00.
        var line = string.Create(
            CultureInfo.InvariantCulture,
            $"[{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz}] {action} detail={detail}{Environment.NewLine}");

        // Never on the calling thread.
        _ = Task.Run(() => AppendAsync(line));
    }

    /// <summary>
    /// Appends an already formatted line to the same file.
    /// </summary>
    internal static void WriteFormatted(string line)
        => _ = Task.Run(() => AppendAsync(line));

    /// <summary>
    /// Completes once any append currently holding the lock has finished.
    /// </summary>
    internal static async Task FlushAsync(CancellationToken ct)
    {
        // Taking and immediately releasing the gate waits out any append in progress. Appends
        // queued by Task.Run that have not reached the gate yet are not waited for.
        await Gate.WaitAsync(ct).ConfigureAwait(false);
        Gate.Release();
    }

    /// <summary>
    /// The lock has to be held for the whole call, <i>including</i> rotation: two
    /// writers rotating at once is how the current file and the previous one end up
    /// each holding half of the history.
    /// </summary>
    private static async Task AppendAsync(string line)
    {
        // No token is passed here, so an append that has been queued is never abandoned while
        // waiting for the lock.
        await Gate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            // The directory is recreated on every append, because it may have been deleted while
            // the app was running.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Rotation runs before the append, so the record that crosses the limit goes into a
            // fresh file.
            DiagnosticLogRotation.RotateIfLarge(FilePath, DiagnosticLogRotation.MaxBytes);
            await File.AppendAllTextAsync(FilePath, line, System.Text.Encoding.UTF8, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Diagnostics must never be the reason the app dies.
        }
        finally
        {
            // The gate is released even when an exception outside the filtered types escapes;
            // otherwise every later append and flush would wait forever.
            Gate.Release();
        }
    }
}
