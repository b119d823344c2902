/*
 * Moves a downloaded translation into the original file's folder in two steps. TryStage first
 * copies the result to a hidden, uniquely named staging file beside the original. PlaceBeside then
 * moves it to a fresh name, or PlaceOver moves it onto the original's base name with the given
 * extension. PlaceOver falls back to PlaceBeside when its move fails. Discard deletes a staging
 * file that will not be placed, and IO or access errors come back as messages.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace XView.App.Translate;

internal static class TranslatePlacement
{
    internal static string StagingPathFor(string originalPath)
    {
        var directory = Path.GetDirectoryName(originalPath) ?? string.Empty;
        // Example: C:\b\vol1.zip gives C:\b\.vol1.zip.translate-applying- followed by 32 hex
        // digits. The GUID keeps repeated calls from colliding.
        return Path.Combine(directory, "." + Path.GetFileName(originalPath) + ".translate-applying-" + Guid.NewGuid().ToString("N"));
    }

    internal static string OverwriteDestination(string originalPath, string extension)
    {
        var directory = Path.GetDirectoryName(originalPath) ?? string.Empty;
        // Example: vol1.rar with .cbz gives vol1.cbz in the same folder. vol1.zip with .zip gives
        // the original path itself.
        return Path.Combine(directory, Path.GetFileNameWithoutExtension(originalPath) + extension);
    }

    internal static string? OverwriteBlockedReason(string originalPath, string extension, Func<string, bool> exists)
    {
        ArgumentNullException.ThrowIfNull(exists);

        var destination = OverwriteDestination(originalPath, extension);
        // Null means the overwrite may go ahead, because the destination is the original itself
        // (ignoring case) or nothing exists there. Otherwise the text explains that a new file was
        // saved.
        return !string.Equals(destination, originalPath, StringComparison.OrdinalIgnoreCase) && exists(destination)
            ? "'" + Path.GetFileName(destination) + "' 이 이미 있어 원본을 덮어쓰지 않고 새 파일로 저장했습니다. 원본은 그대로입니다."
            : null;
    }

    internal static bool TryStage(
        string originalPath,
        string resultPath,
        [NotNullWhen(true)] out string? stagingPath,
        [NotNullWhen(false)] out string? failure)
    {
        stagingPath = null;
        if (!File.Exists(originalPath))
        {
            failure = "원본 파일이 그 자리에 없어 결과를 놓지 않았습니다.";
            return false;
        }

        if (!File.Exists(resultPath))
        {
            failure = "받은 번역 결과 파일이 없습니다.";
            return false;
        }

        var staging = StagingPathFor(originalPath);
        try
        {
            // With overwrite false, an existing file at the staging name makes the copy fail
            // instead of being replaced.
            File.Copy(resultPath, staging, overwrite: false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Discard(staging);

            failure = "원본 폴더에 결과를 쓰지 못했습니다: " + ex.Message;
            return false;
        }

        stagingPath = staging;
        failure = null;
        return true;
    }

    internal static TranslatePlacementResult PlaceBeside(string originalPath, string stagingPath, string extension, string note)
    {
        try
        {
            // File.Exists is passed in so that Choose can pick a name not yet taken. The Move does
            // not overwrite, so a file appearing there in between lands in the catch.
            var final = TranslatedName.Choose(originalPath, extension, File.Exists);
            File.Move(stagingPath, final);
            return new TranslatePlacementResult(true, final, Overwrote: false, note ?? string.Empty);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return TranslatePlacementResult.Failure("번역 결과를 새 이름으로 놓지 못했습니다: " + ex.Message);
        }
    }

    internal static TranslatePlacementResult PlaceOver(string originalPath, string stagingPath, string extension)
    {
        var destination = OverwriteDestination(originalPath, extension);
        try
        {
            // This Move throws if the destination still exists, so it only succeeds once that name
            // is free.
            File.Move(stagingPath, destination);
            return new TranslatePlacementResult(true, destination, Overwrote: true, string.Empty);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // 원본은 대개 이미 휴지통에 있고 이름 자리에 결과를 놓지 못한 경우다 —
            // 새 이름으로라도 남겨 번역 결과가 사라지지 않게 한다. 그래도 못 놓으면 스테이징을 손대지 않는다.
            var fallback = PlaceBeside(
                originalPath,
                stagingPath,
                extension,
                "원본은 휴지통으로 보냈지만 그 이름에 결과를 놓지 못해 새 이름으로 저장했습니다: " + ex.Message);
            // If the fallback also fails, the staging file is left in place and its path is
            // reported so the result is not lost.
            return fallback.IsSuccess
                ? fallback
                : TranslatePlacementResult.Failure(
                    $"원본은 휴지통에 있고, 번역 결과는 '{stagingPath}' 에 남아 있습니다 — 이름을 바꿔 쓰십시오. ({ex.Message})");
        }
    }

    internal static void Discard(string stagingPath)
    {
        if (string.IsNullOrEmpty(stagingPath))
        {
            return;
        }

        // IO and access errors are swallowed, so cleanup paths can call this without handling
        // exceptions.
        try
        {
            if (File.Exists(stagingPath))
            {
                File.Delete(stagingPath);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}

internal sealed record TranslatePlacementResult(bool IsSuccess, string? FinalPath, bool Overwrote, string Note)
{
    internal static TranslatePlacementResult Failure(string note)
    {
        return new TranslatePlacementResult(false, null, false, note);
    }
}
