using System;
using System.Threading;
using System.Threading.Tasks;

namespace XView.App.Settings;

/// <summary>창 상태 변화를 모아 설정 파일을 한 번만 쓴다.</summary>
/// <remarks>
/// <para>
/// 이동·크기 조정은 한 제스처 동안 수십 번 온다. 그때마다 쓰면 쓰기가 겹치므로
/// 잠시 기다렸다가 마지막 값만 쓴다.
/// </para>
/// <para>
/// 마지막 값이 이기고, 앞선 쓰기가 끝나기 전에는 새로 시작하지 않는다.
/// 타이머는 직접 잡지 않는다 — <see cref="TimeProvider"/> 시계를 받아 시험이
/// 실제로 기다리지 않게 한다.
/// </para>
/// </remarks>
public sealed class SettingsSaveScheduler : IAsyncDisposable
{
    /// <summary>제스처 중에는 쓰지 않는다.</summary>
    public static readonly TimeSpan DefaultDebounce = TimeSpan.FromMilliseconds(800);

    readonly SemaphoreSlim _writeGate = new(1, 1);
    readonly SettingsStore _store;
    readonly TimeProvider _time;
    readonly Action<Exception> _onFailure;
    readonly TimeSpan _debounce;

    CancellationTokenSource? _pendingDelay;
    AppSettings? _pending;
    bool _disposed;

    /// <summary>설정 파일을 쓰는 묶음과 실패 알림 경로를 건다.</summary>
    public SettingsSaveScheduler(
        SettingsStore store,
        Action<Exception> onFailure,
        TimeProvider? timeProvider = null,
        TimeSpan? debounce = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(onFailure);
        _store = store;
        _onFailure = onFailure;
        _time = timeProvider ?? TimeProvider.System;
        _debounce = debounce ?? DefaultDebounce;
    }

    /// <summary>디스크에 아직 못 쓴 값이 있는지.</summary>
    public bool HasPendingWrite => _pending is not null;

    /// <summary>모인 값을 예고한다.</summary>
    public void Request(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ObjectDisposedException.ThrowIf(_disposed, this);

        // A later call overwrites the earlier value, so only the newest settings are written.
        _pending = settings;

        CancellationTokenSource delay = new();
        // Cancelling the earlier delay restarts the wait; a steady stream of calls postpones the
        // write until 800 ms pass with no call.
        CancellationTokenSource? superseded = _pendingDelay;
        _pendingDelay = delay;
        if (superseded is not null)
        {
            superseded.Cancel();
            superseded.Dispose();
        }

        // Not awaited on purpose; failures reach onFailure inside DelayThenSaveAsync.
        _ = DelayThenSaveAsync(delay.Token);
    }

    /// <summary>예고만 비우고 즉시 쓴다 — 저장할 책이 바뀌는 순간이 이 경로다.</summary>
    public async Task FlushAsync(CancellationToken cancellationToken)
    {
        // The delay is cleared first so that a timer already firing cannot write the same value
        // again after the flush.
        CancellationTokenSource? pending = _pendingDelay;
        _pendingDelay = null;
        if (pending is not null)
        {
            await pending.CancelAsync();
            pending.Dispose();
        }

        await WriteIfPendingAsync(cancellationToken);
    }

    /// <summary>
    /// 종료 시 값을 비우고 쓰기를 끝낸다. 쓰다 실패해도 종료는 막지 않는다.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        try
        {
            // Store errors of the listed kinds are reported and do not stop shutdown; other
            // exceptions still propagate.
            await FlushAsync(CancellationToken.None);
        }
        catch (Exception exception) when (exception is System.IO.IOException or UnauthorizedAccessException or NotSupportedException)
        {
            _onFailure(exception);
        }

        // A delayed write still waiting on the gate can fail after this, which is why disposal
        // flushes first.
        _writeGate.Dispose();
    }

    async Task DelayThenSaveAsync(CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(_debounce, _time, cancellationToken);
            await WriteIfPendingAsync(CancellationToken.None);
        }
        catch (OperationCanceledException)
        {
            // 뒤에 온 값이 예고를 차지했다 — 그쪽이 기다린다.
        }
        catch (Exception exception) when (exception is System.IO.IOException or UnauthorizedAccessException or NotSupportedException)
        {
            _onFailure(exception);
        }
    }

    async Task WriteIfPendingAsync(CancellationToken cancellationToken)
    {
        // The gate allows one write at a time; a second waiter writes whatever value is pending
        // when its turn comes.
        await _writeGate.WaitAsync(cancellationToken);
        try
        {
            AppSettings? taken = _pending;
            if (taken is null)
            {
                return;
            }

            // Cleared before saving, so a Request during the save starts a new write instead of
            // being lost; if the save fails, this value is not retried.
            _pending = null;
            await _store.SaveAsync(taken, cancellationToken);
        }
        finally
        {
            _writeGate.Release();
        }
    }
}
