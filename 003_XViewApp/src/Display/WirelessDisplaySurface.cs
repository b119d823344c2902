namespace XView.App.Display;

/// <summary>
/// The surface the wireless-display handlers must act on, and deciding it BEFORE
/// touching <c>CastPanePart</c> is the whole point of this type.
///
/// <c>CastPanePart</c> INSTANTIATES the pane when it is still null: it creates the
/// control, attaches it to the window content, puts it through
/// <c>LoadingRow</c> and starts the lazy discovery–connect driver. So
/// <c>ToggleCastPane</c> — which reads it only to decide the menu label — and
/// <c>ShowCastPane</c> each create the pane silently, a control that was never
/// opened, over the reader, the moment the Display settings dialog is opened
/// (<c>ShowDisplaySettings</c> reads it for its parent). Worse, opening the
/// dialog's surface creates the PANE, so <c>IsCastPaneActive</c> turns true and
/// the next <c>ToggleCastPane</c> CLOSES THE DIALOG — the same property reads
/// "the pane or the dialog" while the toggle acts on the pane alone.
///
/// Each handler must inspect the PART it acts on. The value carried here is what
/// the handler is presented with, and the part is touched only afterwards.
/// </summary>
internal enum WirelessDisplaySurface
{
    /// <summary>Nothing wireless is open — the only case where one may be created.</summary>
    None,

    /// <summary>The right-side cast pane is open.</summary>
    CastPane,

    /// <summary>
    /// The Display settings dialog is open. The toggle must NOT open the pane
    /// here — it would register as the pre-checked choice underneath the dialog,
    /// which is exactly the jump the cast-throw trace recorded.
    /// </summary>
    DisplaySettings
}
