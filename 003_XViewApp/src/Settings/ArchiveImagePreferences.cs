using System.IO.Compression;
using System.Text.Json;

namespace XView.App.Settings;

/// <summary>
/// 책 한 권의 그림 품질을 그 CBZ/ZIP 안의 항목 하나로 담는다. 파일을 다른 컴퓨터로 옮겨도 따라간다.
/// 그림이 아닌 항목이라 쪽 목록에는 나타나지 않는다.
/// </summary>
public static class ArchiveImagePreferences
{
    internal const string EntryName = "xview-image.json";

    public static bool Supports(string? bookPath) =>
        bookPath is not null
        && (bookPath.EndsWith(".cbz", StringComparison.OrdinalIgnoreCase)
            || bookPath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase));

    /// <summary>The book's own preferences, or null when it has none or they cannot be read.</summary>
    public static ImagePreferences? Read(string bookPath)
    {
        if (!Supports(bookPath))
        {
            return null;
        }

        try
        {
            using ZipArchive archive = ZipFile.OpenRead(bookPath);
            ZipArchiveEntry? entry = archive.GetEntry(EntryName);
            if (entry is null)
            {
                return null;
            }

            using Stream stream = entry.Open();
            return JsonSerializer.Deserialize(stream, AppSettingsJsonContext.Default.ImagePreferences);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException
            or JsonException)
        {
            // A damaged entry only loses the book's own look; the book still opens with the default.
            return null;
        }
    }

    /// <summary>Replaces the entry in place; the pages of the archive are left as they are.</summary>
    public static void Write(string bookPath, ImagePreferences image)
    {
        ArgumentNullException.ThrowIfNull(image);
        if (!Supports(bookPath))
        {
            throw new NotSupportedException("CBZ/ZIP 파일에만 그림 설정을 저장할 수 있습니다.");
        }

        using ZipArchive archive = ZipFile.Open(bookPath, ZipArchiveMode.Update);
        archive.GetEntry(EntryName)?.Delete();
        using Stream stream = archive.CreateEntry(EntryName, CompressionLevel.Optimal).Open();
        JsonSerializer.Serialize(stream, image, AppSettingsJsonContext.Default.ImagePreferences);
    }
}
