// Publishes the presented frame's stats across the render loop's dispatcher queue.
using XView.Abstractions;

namespace XView.App.Rendering;

/// <summary>
/// Publishes the presented frame's stats across the render loop's dispatcher queue.
/// </summary>
/// <remarks>
/// <para>
/// Held on the render loop thread; only the <see cref="System.Action"/> it posts ever
/// runs on the UI thread, and the payload is the copied <see cref="FrameStatus"/>. The
/// remembered value is written on the render loop thread alone, so the change test
/// needs no synchronisation.
/// </para>
/// </remarks>
internal sealed class FrameStatusPublisher
{
    private readonly IDispatcher _dispatcher;
    private readonly Action<FrameStatus> _onStatus;
    /// <summary>
    /// Starts as Empty, so a first no-book status with a healthy device and no swap pending is
    /// never posted.
    /// </summary>
    private FrameStatus _published = FrameStatus.Empty;

    public FrameStatusPublisher(IDispatcher dispatcher, Action<FrameStatus> onStatus)
    {
        ArgumentNullException.ThrowIfNull(dispatcher);
        ArgumentNullException.ThrowIfNull(onStatus);

        _dispatcher = dispatcher;
        _onStatus = onStatus;
    }

    /// <summary>Number of status records posted to the dispatcher. Diagnostic only.</summary>
    public long SentCount { get; private set; }

    /// <summary>
    /// Add the measured timing and device state to a book, then publish. Null publishes
    /// the no-book shape with the device and swap state.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <paramref name="hasPaintedContent"/> tells whether the frame drew content rather
    /// than only its background clear.
    /// </para>
    /// </remarks>
    public void Publish(
        BookView? book,
        bool isDeviceLost,
        bool isSwapPending,
        double frameMilliseconds,
        bool hasPaintedContent = false)
    {
        // Computed before the record so a null book gets a zero size without touching its sizes.
        var size = book is null ? (Width: 0, Height: 0) : CurrentPageSize(book);

        var status = book is null
            ? FrameStatus.Empty with
            {
                IsDeviceLost = isDeviceLost,
                IsSwapPending = isSwapPending,
            }
            : new FrameStatus(book.Title, book.CurrentIndex, book.PageCount,
                book.ModeKind, book.Viewport.FitMode, book.Direction,
                ZoomPercentOf(book.Viewport.Transform.Zoom, book.Viewport.DpiScale),
                frameMilliseconds, isDeviceLost)
            {
                IsSwapPending = isSwapPending,
                IsUnreadable = IsUnreadable(book),
                HasPaintedContent = hasPaintedContent,
                PageWidth = size.Width,
                PageHeight = size.Height,
                Orientation = book.Viewport.Orientation,
            };

        Publish(in status);
    }

    /// <summary>
    /// Post a stat record to the UI thread, but only when it differs from the last one
    /// published, so the dispatcher is not flooded with a post every frame.
    /// </summary>
    public void Publish(in FrameStatus status)
    {
        // FrameMilliseconds is outside the test, so a timing change alone never posts and the UI
        // may show an older frame time.
        if (status.LooksSameAs(in _published))
        {
            return;
        }

        // Remembered before posting, so a later identical status is dropped even if the posted
        // action has not run yet.
        _published = status;
        SentCount++;
        Send(in status);
    }

    private void Send(in FrameStatus status)
    {
        // The lambda captures this local copy of the struct, never the in reference, which points
        // into the caller's storage.
        var copy = status;
        _dispatcher.Post(() => _onStatus(copy));
    }

    /// <summary>The zoom as a percentage, corrected by the DPI scale and rounded to one
    /// decimal. A non-positive or non-finite DPI scale counts as 1.</summary>
    public static float ZoomPercentOf(float zoom, float dpiScale)
    {
        // For example, zoom 1.5 at DPI scale 1.25 reads 187.5; a zero or NaN scale reads as 1.5 ×
        // 100 = 150.
        float scale = dpiScale > 0f && float.IsFinite(dpiScale) ? dpiScale : 1f;

        return MathF.Round(zoom * scale * 100f, 1);
    }

    private static (int Width, int Height) CurrentPageSize(BookView book)
    {
        var sizes = book.Sizes.Sizes;
        var i = book.CurrentIndex;
        // The unsigned cast rejects a negative index and one past the end in a single compare.
        if ((uint)i >= (uint)sizes.Length)
        {
            return (0, 0);
        }

        var info = sizes[i];

        // Estimated sizes show as 0 × 0, so the status bar never reports a guessed page size.
        return info.Confidence < PageSizeConfidence.Exact
            ? (0, 0)
            : (info.Size.Width, info.Size.Height);
    }

    /// <summary>The book as a whole, or its current page, is flagged unreadable.</summary>
    private static bool IsUnreadable(BookView book)
        => book.Provider.Readiness.State == BookReadyState.Failed
            || (book.PageCount > 0
                && (book.Provider.GetPageState(book.CurrentIndex) & PageState.Failed) != 0);
}
