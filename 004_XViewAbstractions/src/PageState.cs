namespace XView.Abstractions;

/// <summary>페이지 상태다.</summary>
[Flags]
public enum PageState
{
    /// <summary>
    /// These are flags, so a page can carry several at once, such as SizeKnown with Cached.
    /// </summary>
    Unknown = 0,
    SizeKnown = 1 << 0,
    Queued = 1 << 1,
    Decoding = 1 << 2,
    Cached = 1 << 3,
    Evicted = 1 << 4,
    ThumbAvailable = 1 << 5,
    Failed = 1 << 6,
    /// <summary>
    /// Set once any tier of the page has been stored, so the renderer can draw something while the
    /// sharper tier is still on its way.
    /// </summary>
    HasPlaceholder = 1 << 7,
    AwaitingRerender = 1 << 8,
    /// <summary>Only the coarsest tier (one eighth) is resident.</summary>
    Provisional = 1 << 9
}
