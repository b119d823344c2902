/*
 * Abstracts the AI upscale process as two asynchronous calls, one per source kind, sharing the
 * same arguments and result type.
 */
namespace XView.App.Upscale;

/// <summary>
/// The seam between <see cref="UpscaleController"/> and the AI process.
/// </summary>
internal interface IUpscaleEngine
{
    /// <summary>
    /// The cancellation token is required, while progress may be omitted and defaults to null.
    /// </summary>
    Task<UpscaleResult> UpscaleImageAsync(
        string sourcePath,
        string outputPath,
        UpscaleRequestOptions options,
        CancellationToken cancellationToken,
        IProgress<UpscaleProgress>? progress = null);

    Task<UpscaleResult> UpscaleArchiveAsync(
        string sourcePath,
        string outputPath,
        UpscaleRequestOptions options,
        CancellationToken cancellationToken,
        IProgress<UpscaleProgress>? progress = null);
}
