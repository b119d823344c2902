/*
 * Describes one selectable upscale model, with a flag for custom entries.
 */
namespace XView.App.Upscale;

internal sealed record UpscaleModelInfo(
    string Id,
    string Name,
    string Description,
    bool IsCustom);
