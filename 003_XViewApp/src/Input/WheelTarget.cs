namespace XView.App.Input;

/// <summary>
/// What an unmodified wheel turn does, as a persisted setting.
///
/// <c>HugeImage</c> is the application's identity: a reader of huge
/// images, where rolling the wheel through a manga page is the natural reading
/// motion. <c>Pages</c> is the ordinary reader behaviour — a notch turns
/// a whole page — which a reader of already-page-sized images may prefer.
///
/// Saved as its name rather than an ordinal, so a later reorder of the
/// declaration cannot silently change what a persisted value means.
/// </summary>
public enum WheelTarget
{
    /// <summary>Every notch turns a whole page from the first notch; no scrolling at all.</summary>
    Pages,

    /// <summary>A notch scrolls within the page and turns the page only at the measured end.</summary>
    HugeImage
}
