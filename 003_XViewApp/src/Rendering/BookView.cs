using XView.Abstractions;
using XView.Render.Frames;
using XView.Render.Layout;
using XView.Render.Viewport;

namespace XView.App.Rendering;

/// <summary>그림 창이 적재기 하나를 맡아 그리는 단위 — 적재기(쪽 크기의 주인)·화가·보기 모드를 한 몸에 묶는다.</summary>
/// <remarks>
/// 책을 닫으면 적재기도 함께 닫힌다. 닫기는 <see cref="BookRetirement"/>가 맡는다.
/// </remarks>
internal sealed class BookView : IAsyncDisposable
{
    private int _closed;

    /// <summary>적재기와 화가를 묶어 책을 만든다.</summary>
    /// <param name="provider">이 책을 읽는 적재기. 소유권은 책으로 넘어간다.</param>
    /// <param name="title">창에 보일 책 제목.</param>
    /// <param name="renderer">이 책을 그리는 화가.</param>
    /// <param name="initialPageIndex">이 책을 열 때 보이는 쪽.</param>
    /// <param name="mode">보기 방식.</param>
    /// <param name="direction">이 책의 읽는 방향.</param>
    /// <param name="fit">이 책의 배율 방식.</param>
    public BookView(IPageProvider provider, string title, FrameRenderer renderer,
        int initialPageIndex, ViewModeKind mode, ReadingDirection direction, FitMode fit)
    {
        ArgumentNullException.ThrowIfNull(provider);
        ArgumentNullException.ThrowIfNull(renderer);

        Provider = provider;
        Title = title ?? string.Empty;
        Renderer = renderer;
        // An empty provider gives index 0, since the upper bound is kept at least 0.
        CurrentIndex = Math.Clamp(initialPageIndex, 0, Math.Max(0, provider.PageCount - 1));
        ModeKind = mode;
        Direction = direction;
        Viewport.SetFitMode(fit);
    }

    /// <summary>이 책을 읽는 적재기. 책이 닫힐 때 함께 닫힌다.</summary>
    public IPageProvider Provider { get; }

    /// <summary>창에 보일 이 책의 제목. 없으면 빈 문자열.</summary>
    public string Title { get; }

    /// <summary>이 책의 화가.</summary>
    public FrameRenderer Renderer { get; }

    /// <summary>이 책의 보기 방식.</summary>
    public ViewModeKind ModeKind { get; set; }

    /// <summary>이 책의 읽는 방향.</summary>
    public ReadingDirection Direction { get; set; }

    /// <summary>이 책의 쪽 위치.</summary>
    public int CurrentIndex { get; set; }

    /// <summary>마지막 탐색의 의도.</summary>
    public NavigationIntent Intent { get; set; }

    /// <summary>다음 프레임이 새 쪽의 본문 크기를 잰 뒤 한 번 옮길 세로 끝(+∞ 위, −∞ 아래, 0 없음).</summary>
    public float PendingEdge { get; set; }

    /// <summary>적재기가 아는 쪽의 수.</summary>
    public int PageCount => Provider.PageCount;

    /// <summary>이 책의 쪽 크기.</summary>
    public PageSizeSnapshot Sizes { get; } = new();

    /// <summary>이 책의 보기 틀(배율·이동·회전).</summary>
    public ViewportState Viewport { get; } = new();

    /// <summary>낱쪽 보기.</summary>
    public SinglePageViewMode Single { get; } = new();

    /// <summary>묶음 보기.</summary>
    public SpreadViewMode Spread { get; } = new();

    /// <summary>연결 보기.</summary>
    public WebtoonViewMode Webtoon { get; } = new();

    /// <summary>지금 이 책의 보기 방식.</summary>
    public IViewMode Mode => ModeKind switch
    {
        ViewModeKind.Spread => Spread,
        ViewModeKind.Webtoon => Webtoon,
        _ => Single,
    };

    /// <summary>이 책이 닫혔으면 <see langword="true"/>.</summary>
    public bool IsClosed => Interlocked.CompareExchange(ref _closed, 0, 0) != 0;

    /// <summary>적재기를 닫는다. 두 번째 호출부터는 아무것도 하지 않는다.</summary>
    public ValueTask DisposeAsync()
    {
        // Exchange makes the close run once even under concurrent calls; later calls complete at
        // once.
        if (Interlocked.Exchange(ref _closed, 1) != 0) return ValueTask.CompletedTask;
        // Disposing the book disposes the provider it owns.
        return Provider.DisposeAsync();
    }
}
