/*
 * Runs actions on the thread that owns the given DispatcherQueue. Post runs an action at once when
 * already on that thread, and otherwise queues it at normal priority.
 */
using Microsoft.UI.Dispatching;
using XView.Abstractions;
using XView.App.Diagnostics;

namespace XView.App.Threading;

/// <summary>
/// 백그라운드 작업의 완료를 UI 스레드로 되돌리는 <see cref="IDispatcher"/> 구현.
/// </summary>
public sealed class UiDispatcher : IDispatcher
{
    private readonly DispatcherQueue _queue;

    public UiDispatcher(DispatcherQueue queue)
    {
        ArgumentNullException.ThrowIfNull(queue);
        _queue = queue;
        StartupTrace.Mark("xaml-tree-built");
    }

    public bool IsOnUIThread => _queue.HasThreadAccess;

    public void Post(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);

        // On the owning thread the action runs before Post returns, ahead of any work already
        // waiting in the queue.
        if (_queue.HasThreadAccess)
        {
            action();
            return;
        }

        _queue.TryEnqueue(DispatcherQueuePriority.Normal, () => action());
    }
}
