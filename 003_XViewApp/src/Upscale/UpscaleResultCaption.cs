namespace XView.App.Upscale;

/// <summary>
/// Human-facing captions for an upscale result, in one place so the selector and the
/// caption beside the image can never disagree about what a model is called.
/// </summary>
internal static class UpscaleResultCaption
{
    /// <summary>
    /// The model as the selector shows it: its name with the id in parentheses. An
    /// unknown id reads back as itself.
    /// </summary>
    internal static string ForSelector(string modelId)
    {
        // An id with no known model falls back to the bare id, so a caption is never empty for a
        // non-empty id.
        LocalUpscaleModel? model = LocalUpscaleModel.Find(modelId);
        return model is null ? modelId : model.DisplayName + " (" + modelId + ")";
    }

    /// <summary>
    /// The tile caption: the model and, when the result could be decoded, its dimensions.
    /// </summary>
    internal static string ForImage(string modelId, uint pixelWidth, uint pixelHeight)
    {
        string caption = ForSelector(modelId);
        // A zero width or height means the result was not decoded, so the size is left out rather
        // than shown as 0×0.
        return pixelWidth != 0 && pixelHeight != 0 ? $"{caption} {pixelWidth}×{pixelHeight}" : caption;
    }
}
