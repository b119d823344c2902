namespace XView.App.Upscale;

/// <summary>
/// A archive entry as the CBZ/PDF engine builders want to see it.
///
/// Both the builder tests (which carry entries in memory, no file on disk) and the
/// split builder (which carries entries held open by live archive readers) produce
/// these, so the engine-facing mapping in <see cref="CbzOutput.Build"/> and
/// <see cref="PdfOutput.Build"/> is written once and exercised under both shapes
/// instead of being duplicated.
///
/// The three fields are exactly what the builders read — name, folder flag, last
/// modified — and Open is the one thing supplied per shape. Which split entries to
/// hand over is decided where the split is made, not here, because only the archive
/// headers know an entry's folder flag; storing the folder entries anyway would
/// enlarge the byte caps with "files" that carry no content.
/// </summary>
///
/// <param name="Name">The entry path inside the archive; drives both formats' own ordering.</param>
/// <param name="IsDirectory">Folder entries contribute nothing and are skipped.</param>
/// <param name="LastWrite">Keeps the output deterministic across runs.</param>
/// <param name="Open">Supplied per shape.</param>
internal sealed record ArchiveSourceEntry(
    string Name,
    bool IsDirectory,
    DateTimeOffset LastWrite,
    Func<Stream> Open);
