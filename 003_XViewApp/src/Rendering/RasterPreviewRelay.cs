using XView.Abstractions;
using XView.Core.Raster;

namespace XView.App.Rendering;

/// <summary>
/// Relay for decoder reader threads. The thread publishes an owned result; this object only
/// forwards it, together with the view, plan and overview flag, to the preview callback.
/// </summary>
internal sealed class RasterPreviewRelay(
    Action<RasterView, RasterReadResult, RasterRegionPlan, bool, DecodePreview> onPreview,
    RasterView view,
    RasterRegionPlan plan,
    bool isOverview) : IRasterPreviewSink
{
    /// <summary>
    /// The callback is invoked on the calling reader thread, so it must marshal any UI work itself.
    /// </summary>
    public void Publish(in RasterReadResult ownedPreview, in DecodePreview preview) =>
        onPreview(view, ownedPreview, plan, isOverview, preview);

    /// <summary>
    /// The explicit interface member forwards to the public one so both paths share a single
    /// callback route.
    /// </summary>
    void IRasterPreviewSink.Publish(in RasterReadResult ownedPreview, in DecodePreview preview) =>
        Publish(in ownedPreview, in preview);
}
