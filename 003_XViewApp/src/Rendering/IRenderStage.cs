using XView.Render.Frames;

namespace XView.App.Rendering;

/// <summary>
/// One render stage: applies commands, draws frames and publishes its status.
/// </summary>
internal interface IRenderStage
{
    /// <summary>
    /// Read by the shell to decide whether a frame exists to present.
    /// </summary>
    bool HasContent { get; }
    bool IsSwapPending { get; }
    int ClosedCount { get; }

    /// <summary>
    /// Commands are passed by readonly reference to avoid copying the struct on every input event.
    /// </summary>
    void Apply(in RenderCommand command);
    FrameOutcome Draw(in FrameSurface surface, in FrameAppearance appearance);
    void Publish(FrameStatusPublisher publisher, bool isDeviceLost, double frameMilliseconds);

    /// <summary>
    /// DropTextures runs when the device is lost. OnDeviceRecovered pairs with it to rebuild on a
    /// new device.
    /// </summary>
    void DropTextures();
    void OnDeviceRecovered();

    /// <summary>
    /// Shutdown is asynchronous; ReleaseDeferredWork frees whatever is still queued.
    /// </summary>
    Task ShutdownAsync();
    void ReleaseDeferredWork();
}

/// <summary>
/// Keyboard and wheel paging, continuous scrolling, whole-document dual-view
/// scrolling and jump paging, zoom, the fit modes, the view modes, the
/// reading-direction toggle, rotation and the fill mode.
///
/// Every page move is move-then-load: the render library re-targets the
/// decode window at the new page, and resolution then fills in through the
/// managed decode queue.
/// </summary>
public enum RenderCommandKind
{
    /// <summary>
    /// Redraw re-presents the frame without moving a page.
    /// </summary>
    Redraw,
    OpenBook,
    CloseBook,
    SurrenderBook,
    DropHeldFrame,
    Next,
    Previous,
    First,
    Last,
    StepBy,
    PageJump,
    GoToPage,
    ScrollBy,
    PanBy,
    ZoomBy,
    CycleFitMode,
    SetFitMode,
    SetViewMode,
    ToggleReadingDirection,
    SetReadingDirection,
    RotateBy,
    ResetRotation,
    Resize,
    SetInterpolation,
    SetBrightness,
    SetShrinkOversizedOnly
}

/// <summary>
/// Whether the cursor position could be read, and where it lies relative to
/// the client area.
/// </summary>
internal enum ViewportCursorState
{
    /// <summary>No position has been read yet, or the last read failed.</summary>
    Unreadable,

    /// <summary>A position was read and it is outside the client area.</summary>
    OffSurface,

    /// <summary>A position was read and it is over the client area.</summary>
    OnSurface
}
