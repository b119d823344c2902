using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using XView.Abstractions;
using XView.App.Diagnostics;
using XView.Render.Backend;
using XView.Render.Backend.Win2D;
using XView.Render.Frames;
using XView.Render.Layout;
using XView.Render.Viewport;

namespace XView.App.Rendering;

/// <summary>
/// 그리기와 조작 명령의 단일 경로.
///
/// 화면 갱신은 전용 스레드에서 이뤄지며, 더 이상 그릴 일이 없으면 명령 대기에서 잠든다.
/// UI 상태 변화는 FrameStatus 스냅샷으로 넘긴다.
/// </summary>
public sealed class RenderLoop : IAsyncDisposable
{
    /// <summary>
    /// Pause between device recovery attempts. Recover waits this long on the wake event, so a new
    /// signal can end the wait early.
    /// </summary>
    private const int RecoveryRetryMilliseconds = 250;

    private readonly Win2DRenderBackend _backend;
    private readonly IDispatcher _dispatcher;
    private readonly Action<Exception> _onFailure;
    private readonly FrameStatusPublisher _publisher;
    private readonly ConcurrentQueue<RenderCommand> _commands = new();
    /// <summary>
    /// Starts signalled so the first pass of Pump does not block before anything has been drawn.
    /// </summary>
    private readonly ManualResetEventSlim _wake = new(true);
    private readonly HeldFrame _held = new();
    /// <summary>
    /// Takes Stopwatch.Frequency so it can turn the 1.5 second deadline into timestamp ticks.
    /// </summary>
    private readonly FirstPageSignal _firstPage = new(FirstPageDeadline, Stopwatch.Frequency);
    readonly Action _onFirstPage;
    private readonly CancellationTokenSource _shutdown = new();
    private readonly Thread _thread;

    /// <summary>첫 면을 기다리는 제한 시간.</summary>
    private static readonly TimeSpan FirstPageDeadline = TimeSpan.FromSeconds(1.5);

    private readonly BookStage _books;
    private readonly RasterStage _raster;
    private IRenderStage _active;
    private RasterView? _shownRaster;
    private RasterView? _pendingRaster;

    internal ViewportReadout Readout { get; } = new();
    /// <summary>
    /// Starts at 1 so the first frame is treated as dirty. It is cleared at the top of each pump
    /// pass and set again by Signal from any thread.
    /// </summary>
    private int _dirty = 1;

    private float _dipWidth = 1f;
    private float _dipHeight = 1f;
    private float _dpiScale = 1f;
    private InterpolationQuality _interpolation = InterpolationQuality.Linear;
    private PageBrightness _brightness = PageBrightness.Neutral;

    private bool _running;
    private bool _texturesDropped;
    private double _frameMilliseconds;
    private int _firstFrameMarked;
    private int _firstBookMarked;
    private int _firstPageMarked;
    /// <summary>
    /// With the default budget of 402653184 bytes, the raster stage gets 100663296 bytes and the
    /// book stage gets 301989888. The raster share is at least one byte.
    /// </summary>
    public RenderLoop(
        Win2DRenderBackend backend,
        IDispatcher dispatcher,
        Action<FrameStatus> onStatus,
        Action<Exception> onFailure,
        Action onFirstPage,
        long textureBudgetBytes = 402653184L)
    {
        ArgumentNullException.ThrowIfNull(backend);
        ArgumentNullException.ThrowIfNull(dispatcher);
        ArgumentNullException.ThrowIfNull(onStatus);
        ArgumentNullException.ThrowIfNull(onFailure);
        ArgumentNullException.ThrowIfNull(onFirstPage);

        _backend = backend;
        _dispatcher = dispatcher;
        _onFailure = onFailure;
        _onFirstPage = onFirstPage;
        _publisher = new FrameStatusPublisher(dispatcher, onStatus);

        // 텍스처 예산의 4분의 1은 래스터 쪽, 나머지는 책 쪽이 쓴다.
        long rasterShare = Math.Max(1L, textureBudgetBytes / 4);
        // Computed as a remainder so the two shares always add up to the full budget.
        long pagesShare = textureBudgetBytes - rasterShare;

        _books = new BookStage(pagesShare, UploadBudget.Default, Signal, OnBookCommitted, ReportFailure);
        _raster = new RasterStage(backend, rasterShare, Signal, OnRasterPresented, ReportFailure, RasterTileCacheOption.Resolve());
        _active = _books;

        _thread = new Thread(Pump)
        {
            IsBackground = true,
            Name = "xview-render",
        };
        StartupTrace.Mark("renderloop-created");
    }

    /// <summary>그린 프레임 수. 진단과 검증 캡처 판정용.</summary>
    public long FrameCount { get; private set; }

    /// <summary>직전 프레임의 그리기 시간. 사람에게 노출하지 않는 진단이다.</summary>
    public double LastFrameMilliseconds => Volatile.Read(ref _frameMilliseconds);

    /// <summary>
    /// Reads whichever stage is active at the moment, so the value changes when the active stage
    /// switches.
    /// </summary>
    public bool IsSwapPending => _active.IsSwapPending;
    public int ClosedBookCount => _active.ClosedCount;

    /// <summary>렌더 스레드를 시작한다. 백엔드가 초기화된 뒤에만 호출한다.</summary>
    public void Start()
    {
        // A second call returns early, so the thread is started only once.
        if (_running)
        {
            return;
        }

        _running = true;
        _thread.Start();
    }

    /// <summary>새 책을 연다. 디코딩은 렌더 스레드가 토큰 단위로 진행한다.</summary>
    public void OpenBook(IPageProvider provider, string title, int initialPageIndex, ViewModeKind mode, ReadingDirection direction, FitMode fit)
    {
        ArgumentNullException.ThrowIfNull(provider);
        // The renderer is created here on the calling thread. The book reaches the render thread
        // only through the command queue.
        BookView book = new(provider, title, _books.CreateRenderer(provider, _backend), initialPageIndex, mode, direction, fit);
        Post(new RenderCommand(RenderCommandKind.OpenBook, Payload: book));
    }

    /// <summary>래스터 화면으로 보여 줄 문서를 연다. 뷰의 소유권은 렌더 루프로 넘어온다.</summary>
    internal void OpenRaster(RasterView ownedView)
    {
        ArgumentNullException.ThrowIfNull(ownedView);
        // Uses the OpenBook kind too. Apply tells a raster open from a book open by the payload
        // type.
        Post(new RenderCommand(RenderCommandKind.OpenBook, Payload: ownedView));
    }


    /// <summary>UI 스레드에서 조작 요청을 올린다. 시작 전에도 큐에 쌓고 시작 뒤에 처리한다.</summary>
    public void Post(in RenderCommand command)
    {
        _commands.Enqueue(command);
        Signal();
    }

    /// <summary>다시 그릴 이유가 생겼음을 알린다.</summary>
    public void Signal()
    {
        Volatile.Write(ref _dirty, 1);
        _wake.Set();
    }

    /// <summary>
    /// Waits for the render thread to exit before touching the stages. Commands still queued are
    /// retired so their views are returned rather than dropped.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_running)
        {
            _running = false;
            await _shutdown.CancelAsync();
            _wake.Set();
            // Joins on a pool thread so the awaiting thread is not blocked while the render thread
            // finishes its current frame.
            await Task.Run(_thread.Join);
        }

        RetireQueued();

        // Stays on the captured context, because the backend is disposed after both stages have
        // shut down.
        await _books.ShutdownAsync().ConfigureAwait(true);
        await _raster.ShutdownAsync().ConfigureAwait(true);

        _backend.Dispose();
        _wake.Dispose();
        _shutdown.Dispose();
    }

    private void ReportFailure(Exception error)
    {
        _dispatcher.Post(() => _onFailure(error));
    }

    /// <summary>
    /// 렌더 전용 스레드. 명령을 처리하고 프레임을 그린다.
    /// 입력이 없고 그릴 일이 남아 있지 않으면 잠든다.
    /// </summary>
    private void Pump()
    {
        bool needsAnotherFrame = true;
        try
        {
            while (_running)
            {
                // The first frame, or a frame that asked for another, skips the wait so drawing
                // continues without a new signal.
                if (!needsAnotherFrame && Volatile.Read(ref _dirty) == 0)
                {
                    _wake.Wait(_shutdown.Token);
                }

                // Reset and the dirty clear come before draining. A Signal that arrives during
                // draining or drawing then sets both again, and the next pass does not sleep.
                _wake.Reset();
                Volatile.Write(ref _dirty, 0);

                // DisposeAsync clears _running and then sets the wake event, so the pass stops
                // here before it draws.
                if (!_running)
                {
                    break;
                }

                DrainCommands();

                // Receives whether another frame is needed. The loop uses it as the next pass's
                // reason to skip the wait.
                needsAnotherFrame = RenderFrame();
            }
        }
        catch (OperationCanceledException)
        {
            // 종료 중에는 대기가 중단된다.
        }
        catch (Exception error)
        {
            ReportFailure(error);
        }
    }

    private void DrainCommands()
    {
        while (_commands.TryDequeue(out RenderCommand command))
        {
            Apply(command);
        }
    }

    private void Apply(in RenderCommand command)
    {
        switch (command.Kind)
        {
            case RenderCommandKind.OpenBook:
                if (command.Payload is BookView opened)
                {
                    Activate(_books);
                    _books.Schedule(opened, _held.IsHeld);
                }
                else if (command.Payload is RasterView raster)
                {
                    Activate(_raster);
                    // Clears the previous raster readout, then records the new view as pending.
                    // OnRasterPresented promotes it to shown once it has been drawn.
                    ForgetRaster();
                    _pendingRaster = raster;
                    _raster.Schedule(raster, _held.IsHeld);
                    StartupTrace.MarkOnce("first-book-committed", ref _firstBookMarked);

                    // 래스터 문서도 첫 면을 기다린다.
                    _firstPage.Arm(Stopwatch.GetTimestamp());
                }

                break;
            case RenderCommandKind.CloseBook:
                // 닫기는 아무것도 대체하지 않으므로 예약과 눈앞의 모습을 같은 순간에 지운다.
                ForgetRaster();
                _active.Apply(command);
                _held.Drop();
                break;
            // Keeps the current picture on screen while the stage releases its book, so the
            // surface is not left blank.
            case RenderCommandKind.SurrenderBook:
                _held.HoldIfShowing(_active.HasContent);
                _active.Apply(command);
                break;
            case RenderCommandKind.DropHeldFrame:
                _held.Drop();
                break;
            case RenderCommandKind.Resize:
                _dipWidth = command.X;
                _dipHeight = command.Y;
                _dpiScale = command.Z;
                // Z is a scale factor. Multiplying by 96 gives DPI, for example a scale of 1.5
                // becomes 144.
                if (_backend.Resize(command.X, command.Y, command.Z * 96f))
                {
                    // 표면 크기가 바뀌면 유지하던 복사본을 더는 쓰지 않는다.
                    _held.Drop();
                }

                break;
            case RenderCommandKind.SetInterpolation:
                InterpolationQuality requested = (InterpolationQuality)(int)command.X;
                // Values from a float that are not defined enum members fall back to Linear.
                _interpolation = Enum.IsDefined(requested) ? requested : InterpolationQuality.Linear;
                break;
            case RenderCommandKind.SetBrightness:
                _brightness = PageBrightness.Of(command.X);
                break;
            // Held by the book stage whichever stage is active, so books opened later keep it too.
            case RenderCommandKind.SetShrinkOversizedOnly:
                _books.SetShrinkOversizedOnly(command.X != 0f);
                break;
            case RenderCommandKind.Redraw:
                break;
            default:
                _active.Apply(command);
                break;
        }
    }

    /// <summary>
    /// 그리던 쪽을 그만두고 다른 쪽으로 옮긴다. 떠나는 쪽이 보여 주던 모습은 보관해 두고
    /// 떠나는 쪽에 책을 내려놓게 한다.
    /// </summary>
    private void Activate(IRenderStage next)
    {
        // Switching to the stage that is already active would surrender its own book, so that case
        // does nothing.
        if (ReferenceEquals(_active, next))
        {
            return;
        }

        ForgetRaster();
        // Holds the picture before the surrender, because after it the old stage may no longer
        // report content.
        _held.HoldIfShowing(_active.HasContent);
        _active.Apply(new RenderCommand(RenderCommandKind.SurrenderBook));
        _active = next;
    }

    private void PublishReadout()
    {
        RasterView? view = _shownRaster;
        // Only a raster view that has actually been presented and is still active gets a readout.
        // Book pages never get one.
        if (view is null || !ReferenceEquals(_active, _raster))
        {
            return;
        }

        ViewportState state = view.Viewport;
        // Only an unrotated view is reported as upright, which lets geo picking refuse rotated
        // views.
        ViewportPlacement placement = new(state.Transform, state.RotatedContentWidth, state.RotatedContentHeight, state.Orientation == UserOrientation.None);
        Readout.Write(placement, hasContent: true);
    }

    private void ForgetRaster()
    {
        _shownRaster = null;
        _pendingRaster = null;
        Readout.Write(ViewportPlacement.None, hasContent: false);
    }

    /// <summary>아직 안 처리한 명령이 안은 책을 돌려준다.</summary>
    private void RetireQueued()
    {
        while (_commands.TryDequeue(out RenderCommand command))
        {
            if (command.Payload is BookView book)
            {
                _books.Retire(book);
            }
            else if (command.Payload is RasterView raster)
            {
                _raster.Retire(raster);
            }
        }
    }

    /// <summary>
    /// 래스터 화면의 새 그림이 나간 뒤. 예약된 뷰를 보이는 뷰로 올리고
    /// 보관해 둔 이전 모습을 버린다.
    /// </summary>
    private void OnRasterPresented()
    {
        if (_pendingRaster is not null)
        {
            _shownRaster = _pendingRaster;
            _pendingRaster = null;
        }

        // The new picture is now on screen, so the held copy of the previous one is no longer
        // needed.
        _held.Drop();

        // While the device is still lost, the flag stays set so textures are not dropped a second
        // time.
        if (!_backend.IsDeviceLost)
        {
            _texturesDropped = false;
        }
    }

    /// <summary>
    /// 책 쪽의 커밋 뒤. 새 책이면 첫 면을 기다리기 시작하고 보관해 둔 이전 모습을 버린다.
    /// 닫기 커밋이면 첫 면 기다림을 거둔다.
    /// </summary>
    private void OnBookCommitted(BookView? next)
    {
        StartupTrace.MarkOnce("first-book-committed", ref _firstBookMarked);

        // A null book means the book was closed. There is no first page to wait for, so the wait
        // is cancelled.
        if (next is null)
        {
            _firstPage.Disarm();
        }
        else
        {
            _firstPage.Arm(Stopwatch.GetTimestamp());
            _held.Drop();
        }

        if (!_backend.IsDeviceLost)
        {
            _texturesDropped = false;
        }
    }

    /// <returns>다시 그릴 이유가 남았으면 참</returns>
    private bool RenderFrame()
    {
        long started = Stopwatch.GetTimestamp();

        if (_backend.IsDeviceLost)
        {
            // 장치를 아직 되살리지 못했으면 이번 프레임은 그리지 않는다.
            if (!Recover())
            {
                // Nothing is drawn this frame. Recover has already signalled, so the next pass
                // tries again.
                return false;
            }
        }

        FrameSurface surface = new(_dipWidth, _dipHeight, _dpiScale);
        FrameAppearance appearance = new(UserOrientation.None, _interpolation, _brightness);
        FrameOutcome outcome = _active.Draw(in surface, in appearance);

        bool presented = outcome.Presented;
        // When a held frame exists, this clear is skipped so the held picture stays visible until
        // new content replaces it.
        if (!presented && !_held.IsHeld)
        {
            // 그릴 내용이 없어도 표면을 지워 하드웨어 오버레이에 남은 이전 그림을 제거한다.
            // 보관해 둔 면이 있으면 지우지 않는다.
            _backend.BeginFrame();
            _backend.EndFrame();
            presented = true;
        }

        if (presented)
        {
            StartupTrace.MarkOnce("first-frame-presented", ref _firstFrameMarked);
        }

        if (outcome.PaintedContent)
        {
            StartupTrace.MarkOnce("first-page-painted", ref _firstPageMarked);
        }

        // Keeps holding whatever content was painted this frame, so a later surrender can keep it
        // on screen.
        _held.HoldIfShowing(outcome.PaintedContent);

        // Returns true once, either when the first page is painted or when the deadline passes.
        if (_firstPage.Observe(outcome.PaintedContent, Stopwatch.GetTimestamp()))
        {
            ReleaseDeferredWork();
        }

        // Counts only real stage presents. The blank clear above does not increase FrameCount.
        if (outcome.Presented)
        {
            FrameCount++;
            Volatile.Write(ref _frameMilliseconds, Stopwatch.GetElapsedTime(started).TotalMilliseconds);
        }

        PublishVisibleStatus();

        PublishReadout();

        // 다음 프레임이 필요하지만 기다리라는 요청이 있으면 그만큼 쉰다. 새 신호가 오면 곧바로 깬다.
        if (outcome.NeedsAnotherFrame && outcome.BackoffMilliseconds > 0)
        {
            // Sleeps for the stage's backoff. A Signal ends the wait early, and shutdown cancels
            // it.
            _wake.Wait(outcome.BackoffMilliseconds, _shutdown.Token);
        }

        return outcome.NeedsAnotherFrame;
    }

    private void PublishVisibleStatus()
    {
        // While a stage with no content sits behind a held frame, status is not published, so the
        // UI keeps the status of the picture still on screen.
        if (_active.HasContent || !_held.IsHeld)
        {
            _active.Publish(_publisher, _backend.IsDeviceLost, LastFrameMilliseconds);
        }
    }

    /// <summary>
    /// 첫 면이 나온 뒤(또는 기다림이 끝난 뒤) 미뤄 둔 일을 풀고 UI 쪽에 알린다.
    /// </summary>
    private void ReleaseDeferredWork()
    {
        _active.ReleaseDeferredWork();
        _dispatcher.Post(_onFirstPage);
    }

    /// <returns>진행할 수 있으면 참, 한 틱을 넘겨야 하면 거짓</returns>
    private bool Recover()
    {
        if (!_texturesDropped)
        {
            // Drops textures only once per device loss, even when recovery needs many attempts.
            _active.DropTextures();
            _texturesDropped = true;
        }

        if (!_backend.TryRecoverDevice())
        {
            // Waits before the next recovery attempt. Signal then makes sure the pump loops again
            // instead of sleeping indefinitely.
            _wake.Wait(RecoveryRetryMilliseconds);
            Signal();
            return false;
        }

        _held.Drop();

        _texturesDropped = false;
        _active.OnDeviceRecovered();
        return true;
    }
}
