using System.Text.Json;
using System.Text.Json.Serialization;
using XView.Core.Filing;

namespace XView.App.Filing;

/// <summary>
/// The filing undo journal's disk round-trip. It lives beside settings.json in the same
/// per-user folder, as <c>filing-undo.json</c> — a sibling file, not a field of the settings.
/// </summary>
internal static class FilingUndoStore
{
    /// <summary>The journal's name inside <see cref="XView.App.Settings.SettingsPaths.DefaultFolder"/>.</summary>
    public const string FileName = "filing-undo.json";

    /// <summary>The per-user journal.</summary>
    public static string DefaultFilePath { get; } =
        Path.Combine(XView.App.Settings.SettingsPaths.DefaultFolder, FileName);

    /// <summary>
    /// The journal's entries, oldest first, loaded into <paramref name="log"/> through
    /// <see cref="FilingUndoLog.Restore"/>. When the journal has no records the log is left
    /// untouched and 0 is returned; otherwise the log's count after the restore. Entries with
    /// a blank path are skipped. Never throws for a bad file: a damaged file is read as empty.
    /// </summary>
    public static async Task<int> LoadIntoAsync(FilingUndoLog log, string path, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(log);
        // ReadAsync never throws for a missing, damaged or wrong-version file; each of those comes
        // back as an empty array, so only a caller's cancellation escapes.
        FilingUndoRecord[] records = await ReadAsync(path, ct).ConfigureAwait(false);
        // An empty journal returns 0 before Restore, leaving whatever the log already holds in
        // place rather than clearing it.
        if (records.Length == 0)
        {
            return 0;
        }

        var entries = new List<XView.Core.Filing.FilingUndoEntry>(records.Length);
        for (int i = 0; i < records.Length; i++)
        {
            FilingUndoRecord r = records[i];
            // A record needs both paths; one with either blank is dropped, so three records with
            // one blank restore as two entries.
            if (!string.IsNullOrWhiteSpace(r.OriginalPath) && !string.IsNullOrWhiteSpace(r.FiledPath))
            {
                entries.Add(new XView.Core.Filing.FilingUndoEntry(r.OriginalPath!, r.FiledPath!));
            }
        }

        // Restore gets the surviving entries in file order, which is the oldest-first order
        // SaveAsync wrote.
        log.Restore(entries);
        return log.Count;
    }

    /// <summary>
    /// The log written atomically, from a snapshot of its entries, oldest first.
    /// </summary>
    public static Task SaveAsync(FilingUndoLog log, string path, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(log);
        // The snapshot is taken once up front so the document is built from one fixed list even if
        // the log changes during the write.
        XView.Core.Filing.FilingUndoEntry[] snapshot = log.Snapshot();   // consistent copy, oldest first
        // Version 1 must match the check in ReadAsync, or the next load treats the journal as
        // empty.
        var document = new FilingUndoDocument { Version = 1 };
        for (int i = 0; i < snapshot.Length; i++)
        {
            document.Entries.Add(new FilingUndoRecord
            {
                OriginalPath = snapshot[i].OriginalPath,
                FiledPath = snapshot[i].FiledPath
            });
        }

        // The JSON goes through AtomicFileWriter rather than straight to the path, so a failed
        // write does not leave a half-written journal behind.
        return XView.App.Settings.AtomicFileWriter.WriteAsync(
            path,
            (stream, token) => JsonSerializer.SerializeAsync(
                stream, document, FilingUndoJsonContext.Default.FilingUndoDocument, token),
            ct);
    }

    /// <summary>
    /// "No usable journal" — absent, a document version other than 1, invalid JSON, or
    /// unreadable. Every one of those is an empty list of records, not an error.
    /// </summary>
    private static async Task<FilingUndoRecord[]> ReadAsync(string path, CancellationToken ct)
    {
        if (!File.Exists(path))
        {
            return Array.Empty<FilingUndoRecord>();
        }

        try
        {
            await using var stream = new FileStream(
                path, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 4096, FileOptions.Asynchronous);
            FilingUndoDocument? document = await JsonSerializer
                .DeserializeAsync(stream, FilingUndoJsonContext.Default.FilingUndoDocument, ct)
                .ConfigureAwait(false);
            // A file whose Version is not 1 reads the same as a missing one, so its entries are
            // never loaded.
            if (document is null || document.Version != 1)
            {
                return Array.Empty<FilingUndoRecord>();
            }

            return document.Entries.ToArray();
        }
        catch (JsonException) { return Array.Empty<FilingUndoRecord>(); }
        catch (IOException) { return Array.Empty<FilingUndoRecord>(); }
        catch (UnauthorizedAccessException) { return Array.Empty<FilingUndoRecord>(); }
    }
}

/// <summary>One journal line: where a book was and where filing put it.</summary>
internal sealed class FilingUndoRecord
{
    public string? OriginalPath { get; set; }
    public string? FiledPath { get; set; }
}

/// <summary>The journal file: a version and the records, oldest first.</summary>
internal sealed class FilingUndoDocument
{
    public int Version { get; set; }
    public List<FilingUndoRecord> Entries { get; set; } = new();
}

/// <summary>Camel case like settings.json beside it.</summary>
[JsonSourceGenerationOptions(WriteIndented = true, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(FilingUndoDocument))]
internal sealed partial class FilingUndoJsonContext : JsonSerializerContext;
