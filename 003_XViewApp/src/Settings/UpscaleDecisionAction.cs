namespace XView.App.Settings;

/// <summary>
/// What to do with a just-finished upscale result.
/// </summary>
public enum UpscaleDecisionAction
{
    /// <summary>Apply the result to the current page.</summary>
    Apply,

    /// <summary>Keep the original image and discard the result.</summary>
    KeepOriginal,

    /// <summary>Cancel the decision.</summary>
    Cancel
}
