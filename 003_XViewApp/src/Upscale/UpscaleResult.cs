/*
 * Holds one upscale's outcome: an error kind, the output path only on success, and detail text.
 */
namespace XView.App.Upscale;


internal sealed record UpscaleResult(UpscaleError Error, string? OutputPath, string Detail)
{
    /// <summary>
    /// A blank path, as Success("") would give, still counts as a failure.
    /// </summary>
    internal bool IsSuccess => Error == UpscaleError.None && !string.IsNullOrWhiteSpace(OutputPath);

    internal static UpscaleResult Success(string outputPath) =>
        new(UpscaleError.None, outputPath, string.Empty);

    internal static UpscaleResult Failure(UpscaleError error, string detail) =>
        new(error, null, detail);
}
