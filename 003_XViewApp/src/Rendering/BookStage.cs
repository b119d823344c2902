using XView.Abstractions;
using XView.Render.Caching;
using XView.Render.Frames;
using XView.Render.Layout;
using XView.Render.Viewport;

namespace XView.App.Rendering;

/// <summary>창이 그리는 동안 책이 바뀌는 일을 다룬다 — 새 책으로 옮아가는 절차 한 벌.</summary>
/// <remarks>
/// <para>
/// 창이 새 책을 받으면 곧바로 내리지 않고 <see cref="BookTransition"/>에서 첫 쪽이 준비되기까지
/// 기다린다. 그동안 떠난 책은 그대로 남아 그려지며, 준비된 책이나 시한으로 정해진 어느 한쪽으로
/// 정확히 옮아간다.
/// </para>
/// <para>
/// 배치 계산은 <see cref="FrameComposer"/>가 맡고, 반환값은 다시 그릴지와 다음 그리기까지
/// 기다릴 시간을 알린다.
/// </para>
/// </remarks>
internal sealed class BookStage : IRenderStage
{
    /// <summary>한 프레임에서 다루는 배치 상한 — 보기 모드가 늘 채워 둘 크기.</summary>
    private const int MaxLayouts = 96;

    /// <summary>업로드 실패로 비운 쪽을 되살필 한 번의 범위 — 다시 그림이 늘 넘길 값이어야 한다.</summary>
    private const int RecoveryProbeRadius = 24;

    /// <summary>그릴 것이 아직 없을 때 다시 그리기까지 기다리는 시간(밀리초).</summary>
    private const int PendingFrameMilliseconds = 16;

    private readonly BookRetirement _retirement;
    private readonly Action _signal;
    private readonly Action<BookView> _onCommitted;
    private bool _hasPaintedContent;

    private readonly TextureCache _cache;
    private readonly UploadBudget _budget;
    private BookView? _current;
    private IDisposable? _wake;
    private readonly BookTransition _transition = new();
    private PageWindow _lastWindow;

    // 기기 손실에서 복구하는 상태.
    private readonly DeviceLostRecovery _recovery = new(64);
    private readonly PageVelocityMeter _velocity = new();
    private readonly FramePacer _pacer = new();
    private readonly PageLayout[] _layouts = new PageLayout[MaxLayouts];

    // 돌린 방향은 책을 옮겨도 살아남는다.
    private UserOrientation _orientation = UserOrientation.None;

    // 과대 확대 억제도 설정이 바꿀 때까지 모든 책에 남는다.
    private bool _shrinkOversizedOnly;

    /// <summary>책이 그려지는 동안 그림의 한계를 둔다.</summary>
    /// <remarks>
    /// <paramref name="onFailure"/>는 떠난 책을 닫다 실패하면 불린다 — <see cref="BookRetirement"/>의 장애 보고다.
    /// </remarks>
    public BookStage(long textureBudgetBytes, UploadBudget budget, Action signal,
        Action<BookView> onCommitted, Action<Exception> onFailure)
    {
        ArgumentNullException.ThrowIfNull(budget);
        ArgumentNullException.ThrowIfNull(signal);
        ArgumentNullException.ThrowIfNull(onCommitted);

        _cache = new TextureCache(textureBudgetBytes);
        _budget = budget;
        _signal = signal;
        _onCommitted = onCommitted;
        _retirement = new BookRetirement(onFailure);
    }

    /// <summary>지금 그려지는 책. 아직 책이 없으면 <see langword="null"/>이다.</summary>
    public BookView? Current => _current;

    /// <summary>그려지는 책이 있으면 <see langword="true"/>.</summary>
    public bool HasContent => _current is not null;

    /// <summary>새 책으로 옮아가기를 기다리는 중이면 <see langword="true"/>.</summary>
    public bool IsSwapPending => _transition.IsPending;

    /// <summary>지금까지 끝낸 책 닫기 횟수.</summary>
    public int ClosedCount => _retirement.ClosedCount;

    /// <summary>이 무대의 텍스처 캐시와 업로드 예산을 쓰는 화가를 만든다.</summary>
    public FrameRenderer CreateRenderer(IPageProvider provider, XView.Render.Backend.IRenderBackend backend) =>
        new(provider, backend, _cache, _budget);

    /// <summary>화면이 새 책을 넘겨 왔다. 그려지는 책이 없으면 곧바로 내리고, 그려지는 동안은 옮아가기로 옮긴다.</summary>
    public void Schedule(BookView ownedBook, bool screenIsHeld)
    {
        ArgumentNullException.ThrowIfNull(ownedBook);

        if (_current is null && !screenIsHeld)
        {
            // Any waiting book is dropped first so it cannot later take over from the one
            // committed now.
            RetirePending();
            // With nothing on screen and the screen not held there is nothing to keep showing, so
            // the book is shown at once.
            Commit(ownedBook, null);
        }
        else
        {
            var superseded = _transition.Begin(ownedBook, _signal);
            // A book that was waiting and is now replaced is never shown; it is closed here.
            if (superseded is not null) _retirement.Retire(superseded);
        }
    }

    /// <summary>과대 확대 억제를 보이는 책과 뒤에 올 책에 건다.</summary>
    public void SetShrinkOversizedOnly(bool enabled)
    {
        _shrinkOversizedOnly = enabled;
        _current?.Viewport.SetShrinkOversizedOnly(enabled);
    }

    /// <summary>그림의 요청. 보기 상태는 책이 제 손으로 바꾼다.</summary>
    public void Apply(in RenderCommand command)
    {
        switch (command.Kind)
        {
            case RenderCommandKind.CloseBook:
            case RenderCommandKind.SurrenderBook:
                // 맡은 책과 기다리던 책을 모두 내려놓는다.
                TakeDown();
                break;
            default:
                // 나머지 명령은 보이는 책에 곧바로 적용한다.
                var book = _current;
                if (book is not null) BookCommandApplier.Apply(book, in command);
                break;
        }
    }

    /// <summary>한 프레임을 그리고 다음 그리기 일정을 돌려준다.</summary>
    public FrameOutcome Draw(in FrameSurface surface, in FrameAppearance appearance)
    {
        _hasPaintedContent = false;
        var book = _current;

        // 옮아가는 책이 있으면 이 표면 크기로 옮아갈지 먼저 본다.
        if (_transition.IsPending)
        {
            ViewportMath.ToPhysicalPixels(surface.DipWidth, surface.DipHeight, surface.DpiScale,
                out int pixelWidth, out int pixelHeight);
            // With no current book the direction defaults to left-to-right; when the swap still
            // waits the old book keeps being drawn.
            book = Poll(pixelWidth, pixelHeight, book?.Direction ?? ReadingDirection.LeftToRight) ?? book;
        }

        // 그림이 없고 옮아갈 책도 없는 시작 — 레이아웃도 정하지 않고 곧장 지운다.
        if (book is null)
        {
            if (!_transition.IsPending) return FrameOutcome.Idle;
            // Nothing to draw yet, but a swap is waiting, so it asks to be drawn again after 16 ms
            // to keep polling.
            return new FrameOutcome(false, false, true, PendingFrameMilliseconds);
        }

        // The viewport must know the surface size before Compose measures and lays out.
        book.Viewport.SetViewport(surface.DipWidth, surface.DipHeight, surface.DpiScale);
        book.Renderer.DpiScale = surface.DpiScale;

        int layoutCount = FrameComposer.Compose(book, _layouts, _velocity.Measure(book.CurrentIndex), out var window);
        _lastWindow = window;
        var framed = appearance with { Orientation = book.Viewport.Orientation };
        book.Renderer.DrawFrame(_layouts.AsSpan(0, layoutCount), ref window, ref framed);

        // Settled only when something was laid out and no page is still a placeholder.
        bool settled = layoutCount > 0 && book.Renderer.PlaceholderPages == 0;
        _hasPaintedContent = settled;

        if (!book.Renderer.Presented)
        {
            _pacer.Restart();
            // A frame not presented asks for a retry after 16 ms and resets the pacing.
            return new FrameOutcome(false, false, true, PendingFrameMilliseconds);
        }

        if (_recovery.IsRecovering)
            _recovery.Resume(book.Renderer, window.TargetPixelWidth, window.TargetPixelHeight);

        bool redraw = book.Renderer.PlaceholderPages > 0
            || book.Renderer.UploadedPages >= _budget.MaxUploadsPerFrame
            || _recovery.IsRecovering
            // 옮아가는 동안에는 쉬지 않고 다시 그려 기다림을 살핀다.
            || _transition.IsPending;
        if (redraw)
        {
            _pacer.Restart();
            return new FrameOutcome(true, settled, true, 0);
        }

        // Otherwise the pacer picks a wait, where zero means no further draw is scheduled.
        int backoff = _pacer.NextBackoff(book.Renderer.CoarsePages);
        return new FrameOutcome(true, settled, backoff > 0, backoff);
    }

    /// <summary>그리기 뒤에 보이는 책의 화면 상태를 알린다.</summary>
    public void Publish(FrameStatusPublisher publisher, bool isDeviceLost, double frameMilliseconds)
    {
        ArgumentNullException.ThrowIfNull(publisher);
        publisher.Publish(_current, isDeviceLost, IsSwapPending, frameMilliseconds, _hasPaintedContent);
    }

    /// <summary>기기 손실로 저장된 모든 그림을 놓는다.</summary>
    public void DropTextures() => _recovery.DropTextures(_cache);

    /// <summary>새 대상이 준비되면 보이던 쪽 둘레를 되살피기로 정한다.</summary>
    public void OnDeviceRecovered()
    {
        var book = _current;
        if (book is null) return;
        // Probes 24 pages either side of the last visible range; the bounds may go negative or
        // past the end.
        _recovery.Plan(book.Provider, _lastWindow.VisibleFirst - RecoveryProbeRadius, _lastWindow.VisibleLast + RecoveryProbeRadius);
    }

    public void ReleaseDeferredWork()
    {
        // 미뤄 둔 쪽 크기 읽기를 모두 요청한다.
        _current?.Provider.RequestAllPageSizes();
    }

    /// <summary>닫기·다시 열기 — 책을 모두 내려놓고 빈 화면으로 남는다.</summary>
    private void TakeDown()
    {
        RetirePending();
        Commit(null, null);
    }

    /// <summary>옮아가는 책이 준비되면 그 책으로 옮겨 타고, 아직이면 보이는 책을 돌려준다(없으면 <see langword="null"/>).</summary>
    public BookView? Poll(int targetPixelWidth, int targetPixelHeight, ReadingDirection direction)
    {
        if (!_transition.IsPending) return _current;

        // Both a failed and a timed-out swap commit the pending book; only Wait keeps the current
        // one.
        if (_transition.Poll(targetPixelWidth, targetPixelHeight, direction) == BookSwapDecision.Wait)
            return _current;

        var committed = _transition.Take(out var committedWake);
        Commit(committed, committedWake);
        return _current;
    }

    /// <summary>떠난 책을 닫는다.</summary>
    public void Retire(BookView ownedBook) => _retirement.Retire(ownedBook);

    /// <summary>남은 기다림을 버리고 닫기를 모두 기다린다 — 창이 닫힐 때 닫기는 창을 놓기 전에 끝나야 한다.</summary>
    public async Task ShutdownAsync()
    {
        _wake?.Dispose();
        _wake = null;
        // The wake subscription is released before books are retired, so a closing book cannot
        // signal this stage.
        RetirePending();

        var displayed = _current;
        _current = null;
        if (displayed is not null) _retirement.Retire(displayed);

        await _retirement.DrainAsync().ConfigureAwait(true);
        // The cache is released only after all closes finish.
        _cache.Dispose();
    }

    /// <summary>기다리던 책을 버리고 닫는다.</summary>
    private void RetirePending()
    {
        var superseded = _transition.Abandon();
        if (superseded is not null) _retirement.Retire(superseded);
    }

    /// <summary>맡은 책을 내려놓고 받은 책이나 그림 없는 상태로 바꾼다.</summary>
    private void Commit(BookView? next, IDisposable? wake)
    {
        var displayed = _current;

        // 돌린 방향이 책을 옮겨도 살아남는다.
        if (displayed is not null) _orientation = displayed.Viewport.Orientation;
        if (next is not null) next.Viewport.SetOrientation(_orientation);
        next?.Viewport.SetShrinkOversizedOnly(_shrinkOversizedOnly);

        _wake?.Dispose();
        _wake = null;
        _current = next;

        if (next is null)
        {
            // With no book to take it, the handed-over wake subscription is released here so it
            // does not leak.
            wake?.Dispose();
        }
        else
        {
            // 옮겨 받은 책의 깨어남 구독을 맡고, 없으면 새로 구독한다.
            _wake = wake ?? next.Provider.SubscribeWake(_signal);
        }

        // 앞 책의 텍스처는 새 책에 쓰지 않는다.
        _cache.Clear();
        // 측정값은 이 책에 대한 것이다.
        _velocity.Reset();

        if (_recovery.IsRecovering && next is not null)
            _recovery.Plan(next.Provider, 0, RecoveryProbeRadius);

        _onCommitted(next);
        // The old book is closed last, after the new one is current and reported.
        if (displayed is not null) _retirement.Retire(displayed);
    }

    void IRenderStage.Apply(in RenderCommand command) => Apply(in command);
    FrameOutcome IRenderStage.Draw(in FrameSurface surface, in FrameAppearance appearance) =>
        Draw(in surface, in appearance);
}
