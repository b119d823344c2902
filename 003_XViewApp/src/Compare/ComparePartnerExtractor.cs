using XView.App.Upscale;
using XView.Core.Sources;

namespace XView.App.Compare;

/// <summary>
/// 끌어 놓은 파일에서 지금 쪽과 견줄 짝을 고른다. 그림이면 그 파일, 압축 파일이면 지금 쪽과 이름이
/// 맞는 항목을 작업 폴더에 풀어 쓴다.
/// </summary>
public static class ComparePartnerExtractor
{
    public static ComparePartner Extract(string droppedPath, string currentName, string workDirectory)
    {
        ArgumentException.ThrowIfNullOrEmpty(droppedPath);
        ArgumentNullException.ThrowIfNull(currentName);
        ArgumentException.ThrowIfNullOrEmpty(workDirectory);

        if (!File.Exists(droppedPath))
            return ComparePartner.NotFound("끌어 놓은 파일을 찾을 수 없습니다.");

        string fileName = Path.GetFileName(droppedPath);
        if (ImageEntryClassifier.IsImageName(fileName.AsSpan()))
            return ComparePartner.Found(ComparePartnerMatchKind.Direct, fileName, droppedPath);

        if (!ArchiveEntryReader.CanRead(droppedPath))
            return ComparePartner.NotFound("그림이나 ZIP·RAR 책만 견줄 수 있습니다.");

        try
        {
            // First pass over names only; entry streams are usable only while enumerating, so the
            // chosen one is written out on a second pass.
            var (kind, key) = Choose(droppedPath, currentName);
            if (key is null)
                return ComparePartner.NotFound($"'{fileName}' 안에 '{currentName}' 과 맞는 쪽이 없습니다.");

            string target = Path.Combine(workDirectory, "partner" + Path.GetExtension(key));
            foreach (var entry in ArchiveEntryReader.Enumerate(droppedPath))
            {
                if (entry.IsDirectory || entry.Name != key) continue;
                using (var source = entry.Open())
                using (var output = File.Create(target))
                {
                    source.CopyTo(output);
                }

                return ComparePartner.Found(kind, key, target);
            }

            return ComparePartner.NotFound($"'{key}' 항목을 풀지 못했습니다.");
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException
            or SharpCompress.Common.SharpCompressException)
        {
            return ComparePartner.NotFound($"'{fileName}' 을 읽지 못했습니다: {ex.Message}");
        }
    }

    /// <summary>
    /// The best page entry for <paramref name="currentName"/>: the same path, then the same file
    /// name in another folder, then the same name with another extension (a re-encoded copy).
    /// Within one kind the first entry in archive order wins.
    /// </summary>
    private static (ComparePartnerMatchKind Kind, string? Key) Choose(string archivePath, string currentName)
    {
        string wanted = currentName.Replace('\\', '/');
        string wantedFile = Path.GetFileName(wanted);
        string wantedStem = Path.GetFileNameWithoutExtension(wanted);
        var best = (Kind: ComparePartnerMatchKind.None, Key: (string?)null);

        foreach (var entry in ArchiveEntryReader.Enumerate(archivePath))
        {
            // The same entries the reader pages through: images, without resource-fork folders.
            if (entry.IsDirectory || ImageEntryClassifier.IsExcludedPath(entry.Name.AsSpan())
                || !ImageEntryClassifier.IsImageName(entry.Name.AsSpan())) continue;

            string key = entry.Name;
            if (string.Equals(key, wanted, StringComparison.OrdinalIgnoreCase))
                return (ComparePartnerMatchKind.ExactEntry, key);

            var kind = string.Equals(Path.GetFileName(key), wantedFile, StringComparison.OrdinalIgnoreCase)
                ? ComparePartnerMatchKind.FileName
                : string.Equals(Path.GetFileNameWithoutExtension(key), wantedStem, StringComparison.OrdinalIgnoreCase)
                    ? ComparePartnerMatchKind.Stem
                    : ComparePartnerMatchKind.None;
            // The enum runs from the surest match down, so a smaller non-None value is better.
            if (kind != ComparePartnerMatchKind.None && (best.Key is null || kind < best.Kind))
                best = (kind, key);
        }

        return best;
    }
}
