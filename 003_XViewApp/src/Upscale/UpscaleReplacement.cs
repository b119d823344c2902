/*
 * Writes an upscaled result beside the original file. Apply checks that both files exist, copies
 * the result to a dot-prefixed staging file in the original's folder, then MoveIntoPlace moves it
 * to a name picked by UpscaledName.Choose. Outcomes come back as a record with an error kind and
 * detail, and the staging file is deleted whatever happens.
 */
namespace XView.App.Upscale;

internal static class UpscaleReplacement
{
    internal static UpscaleReplacementResult Apply(string originalPath, string resultPath) =>
        Apply(originalPath, resultPath, Path.GetExtension(originalPath));

    internal static UpscaleReplacementResult Apply(
        string originalPath,
        string resultPath,
        string? extension)
    {
        if (!File.Exists(originalPath))
        {
            return Failure(UpscaleReplacementError.SourceMissing, "원본 파일이 없습니다.");
        }

        if (!File.Exists(resultPath))
        {
            return Failure(UpscaleReplacementError.ResultMissing, "업스케일 결과 파일이 없습니다.");
        }

        var stagingPath = StagingPathFor(originalPath);
        try
        {
            // The staging name carries a fresh GUID; if something already sits at the chosen final
            // path, the move throws IOException, which is reported as IoFailure.
            File.Copy(resultPath, stagingPath, overwrite: false);
            return MoveIntoPlace(originalPath, stagingPath, extension);
        }
        catch (UnauthorizedAccessException exception)
        {
            return Failure(UpscaleReplacementError.AccessDenied, exception.Message);
        }
        catch (IOException exception)
        {
            return Failure(UpscaleReplacementError.IoFailure, exception.Message);
        }
        finally
        {
            // After a successful move the staging file is gone, so this only removes what a failed
            // copy or move left behind.
            DeleteStaging(stagingPath);
        }
    }

    internal static UpscaleReplacementResult MoveIntoPlace(
        string originalPath,
        string stagingPath,
        string? extension)
    {
        // File.Exists is passed as the probe Choose uses to test candidate names.
        var finalPath = UpscaledName.Choose(originalPath, extension, File.Exists);
        File.Move(stagingPath, finalPath, overwrite: false);
        return new UpscaleReplacementResult(UpscaleReplacementError.None, finalPath, string.Empty);
    }

    internal static string StagingPathFor(string originalPath)
    {
        var directory = Path.GetDirectoryName(originalPath) ?? string.Empty;
        var name = Path.GetFileName(originalPath);
        return Path.Combine(
            directory,
            "." + name + ".upscale-applying-" + Guid.NewGuid().ToString("N"));
    }

    internal static void DeleteStaging(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    private static UpscaleReplacementResult Failure(
        UpscaleReplacementError error,
        string detail) =>
        new(error, FinalPath: null, detail);
}

internal sealed record UpscaleReplacementResult(
    UpscaleReplacementError Error,
    string? FinalPath,
    string Detail)
{
    internal bool IsSuccess => Error == UpscaleReplacementError.None;
}
