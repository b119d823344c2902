using XView.Abstractions;

namespace XView.Core.Pipeline;

/// <summary>
///   The engine that runs a <see cref="Pipeline"/>: plans, reads in front and
///   decodes behind.
/// </summary>
/// <remarks>
///   <para>
///     It owns three stages and none of the policy: the <em>planner</em> turns
///     viewport state into requests, the <em>read lanes</em> turn requests into
///     bytes, and the <em>decode lane</em> turns bytes into a committed frame.
///     Everything page-format-specific is behind <see cref="IPipelineHost"/>, and
///     everything about what is worth showing next is in
///     <see cref="IPrefetchPolicy"/>.
///   </para>
///
///   <para>
///     The two stage counts are separate: read lanes are tasks awaiting I/O,
///     decode workers are dedicated threads.
///   </para>
///
///   <para>
///     <b>Back-pressure is counted, not bounded.</b> Each queued job releases one
///     permit; a read lane waits for a permit and then dequeues through
///     <see cref="JobQueue"/>, so the queue's priority order decides which job
///     is read next.
///   </para>
/// </remarks>
internal sealed class PageScheduler : IAsyncDisposable
{
    private readonly IPipelineHost _host;
    private readonly IPrefetchPolicy _policy;
    private readonly PageSchedulerOptions _options;
    private readonly TimeProvider _time;

    private readonly JobQueue _queue;

    // The plan's output lives here, not on the stack: the policy writes into it
    // and the scheduler only learns the count after Plan returns.
    private readonly PageRequest[] _plan;

    // The handoff between the read lanes and the decode lane.
    private readonly DecodeHandoff _handoff;

    private Thread[]? _decodeThreads;
    private Thread? _planThread;
    private Task[]? _readPumps;
    private Task? _headerPump;

    private readonly CancellationTokenSource _shutdown = new();
    private readonly ManualResetEventSlim _planSignal = new(false);
    private readonly ManualResetEventSlim _idle = new(initialState: true);

    // One permit per job admitted into the queue.
    private readonly SemaphoreSlim _pendingJobs = new(0);
    private readonly SemaphoreSlim _headerPending = new(0);

    // Everything requested but not yet finished, for WaitForIdle. Incremented by
    // MarkBusy, decremented by MarkDone.
    private int _outstanding;
    private readonly Lock _idleGate = new();

    private readonly Lock _headerGate = new();
    private readonly Queue<int> _headerQueue = new();

    private long _planCount;
    private int _planDebt;
    private int _disposed;

    internal PageScheduler(IPipelineHost host, IPrefetchPolicy policy, PageSchedulerOptions options)
    {
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(policy);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(options.DecodeWorkerCount);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(options.ReadParallelism);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(options.MaxPlanRequests);

        _host = host;
        _policy = policy;
        _options = options;
        _time = options.Time;

        _queue = new JobQueue(options.PageCount, options.QueueCapacityPerLevel);
        _plan = new PageRequest[options.MaxPlanRequests];
        // Twice as many slots as decode workers lets one read wait ready while each worker
        // decodes. With 7 workers, 14 pages at most sit between read and decode.
        _handoff = new DecodeHandoff(options.DecodeWorkerCount * 2);
    }

    /// <summary>The scheduler's job queue.</summary>
    internal JobQueue Queue => _queue;

    /// <summary>How many plans have actually been computed. Not the same as requested.</summary>
    internal long PlanCount => Interlocked.Read(ref _planCount);

    /// <summary>Plans requested or jobs unfinished.</summary>
    internal int OutstandingCount => Volatile.Read(ref _outstanding);

    /// <summary>
    ///   Starts the worker threads. Nothing runs until this is called, so it
    ///   can also be simply never called - an unstarted scheduler disposes
    ///   cleanly without ever spawning a thread.
    /// </summary>
    internal void Start()
    {
        // A second Start, or a Start after dispose, does nothing, so threads are never spawned
        // twice or after teardown.
        if (_decodeThreads is not null || Volatile.Read(ref _disposed) != 0) return;

        _decodeThreads = new Thread[_options.DecodeWorkerCount];
        for (int i = 0; i < _decodeThreads.Length; i++)
        {
            var thread = new Thread(RunDecodeLoop)
            {
                IsBackground = true,
                Name = $"xview-decode-{i}"
            };
            _decodeThreads[i] = thread;
            thread.Start();
        }

        // A dedicated plan thread, woken by RequestPlan.
        _planThread = new Thread(RunPlanLoop)
        {
            IsBackground = true,
            Name = "xview-plan"
        };
        _planThread.Start();

        // The read lanes. Tasks, not threads, because what they await is I/O.
        _readPumps = new Task[_options.ReadParallelism];
        for (int i = 0; i < _readPumps.Length; i++)
            _readPumps[i] = Task.Run(() => RunReadPumpAsync(_shutdown.Token), CancellationToken.None);

        _headerPump = Task.Run(() => RunHeaderPumpAsync(_shutdown.Token), CancellationToken.None);
    }

    /// <summary>
    ///   Asks the plan thread to replan. Wakes and returns immediately; the work
    ///   happens there. Repeated requests before the thread wakes coalesce into
    ///   one plan.
    /// </summary>
    /// <remarks>
    ///   Debt is counted while the request is only <em>queued</em>, and the plan
    ///   thread discharges it after it runs, so <see cref="WaitForIdle"/> cannot
    ///   return between a plan being requested and it being computed.
    /// </remarks>
    internal void RequestPlan()
    {
        // Debt is raised before the signal, so the plan thread always sees at least this request
        // when it wakes.
        Interlocked.Increment(ref _planDebt);
        MarkBusy();
        _planSignal.Set();
    }

    /// <summary>
    ///   Queues <paramref name="index"/> for a size probe. Goes through its
    ///   <em>own</em> queue and lane rather than the read lanes.
    /// </summary>
    internal void RequestHeaderScan(int index)
    {
        // Enqueue before release, so a woken header lane always finds an index unless dispose
        // released the permit.
        using (_headerGate.EnterScope()) _headerQueue.Enqueue(index);
        MarkBusy();
        _headerPending.Release();
    }

    /// <summary>
    ///   Blocks until nothing is outstanding, or <paramref name="timeout"/>
    ///   passes. <c>true</c> only on a genuine quiet.
    /// </summary>
    internal bool WaitForIdle(TimeSpan timeout) => _idle.Wait(timeout);

    public async ValueTask DisposeAsync()
    {
        // Only the first caller tears down; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;

        // Cancel first so nothing can start new work after the wake-ups below.
        await _shutdown.CancelAsync().ConfigureAwait(false);

        _planSignal.Set();
        // One permit per read lane, so every lane parked in WaitAsync wakes, sees cancellation and
        // exits.
        _pendingJobs.Release(_options.ReadParallelism);
        _headerPending.Release(1);
        _handoff.WakeWaiters(_options.DecodeWorkerCount);

        // The pumps are awaited before the workers are joined and before the handoff is disposed,
        // because a pump may still release a slot into it.
        if (_readPumps is not null) await Task.WhenAll(_readPumps).ConfigureAwait(false);
        if (_headerPump is not null) await _headerPump.ConfigureAwait(false);

        JoinWorkers();

        // Disposal comes only after every loop has exited, so no worker touches a disposed
        // primitive.
        _handoff.Dispose();
        _shutdown.Dispose();
        _planSignal.Dispose();
        _idle.Dispose();
        _pendingJobs.Dispose();
        _headerPending.Dispose();
    }

    private void JoinWorkers()
    {
        var decodeThreads = _decodeThreads;
        if (decodeThreads is not null)
            foreach (var thread in decodeThreads)
                thread.Join();

        _planThread?.Join();
    }

    // --- worker loops --------------------------------------------------------

    // Runs on the plan thread only, woken by RequestPlan.
    private void RunPlanLoop()
    {
        var ct = _shutdown.Token;

        while (!ct.IsCancellationRequested)
        {
            try { _planSignal.Wait(ct); }
            catch (OperationCanceledException) { break; }

            // Reset after the wait and before taking the debt: a request arriving during RunPlan
            // sets the signal again and is planned next round.
            _planSignal.Reset();

            // Swapping to zero collects every request made since the last plan, so N calls
            // coalesce into one plan but still discharge N debts.
            int debt = Interlocked.Exchange(ref _planDebt, 0);

            if (!ct.IsCancellationRequested) RunPlan();

            // Released even when the thread is exiting, or a caller parked in
            // WaitForIdle would block until its own timeout for work that will
            // never run.
            for (int i = 0; i < debt; i++) MarkDone();

            if (ct.IsCancellationRequested) return;
        }
    }

    private void RunPlan()
    {
        // No input means nothing to plan; the debt is still discharged by the caller.
        if (!_host.TryTakePlanInput(out var window, out var stats, out var context))
            return;

        // Destination-driven, so the count the policy writes is known here, not
        // guessed from the buffer size beforehand.
        int count = _policy.Plan(window, stats, context, _plan);

        Interlocked.Increment(ref _planCount);

        // A jump drops what lies outside the span just planned; any other move
        // drops the queued Idle-level work.
        if (window.Intent == NavigationIntent.Jump)
            DropOutsidePlan(count);
        else if (window.Intent != NavigationIntent.Idle)
            ReleaseDiscarded(_queue.DropLevel(RequestPriority.Idle));

        // The generation is taken after the drops, so the new jobs all carry the new generation.
        long generation = _queue.BeginGeneration();
        long deadline = DeadlineTimestamp();

        for (int i = 0; i < count; i++)
        {
            var request = _plan[i];
            // Marked planned even if enqueue then fails, so the queue knows this page and tier are
            // wanted.
            _queue.MarkPlanned(request.Index, request.Tier);

            // The top priority carries no deadline; every other entry does.
            long entryDeadline = request.Priority == RequestPriority.Current ? 0 : deadline;

            var job = new PageJob(
                request.Index,
                request.Tier,
                request.Priority,
                generation,
                entryDeadline,
                request.MaxOutputBytes);

            // Only an admitted job gets a busy count and a permit, keeping permits equal to queued
            // jobs.
            if (_queue.TryEnqueue(job))
            {
                MarkBusy();
                _host.OnJobQueued(in job);
                _pendingJobs.Release();
            }
        }
    }

    /// <summary>
    ///   Drops the queued work that lies outside the index span just planned.
    /// </summary>
    private void DropOutsidePlan(int count)
    {
        // An empty plan gives no span, so nothing is dropped instead of everything.
        if (count == 0) return;

        int low = int.MaxValue;
        int high = int.MinValue;
        for (int i = 0; i < count; i++)
        {
            low = Math.Min(low, _plan[i].Index);
            high = Math.Max(high, _plan[i].Index);
        }

        ReleaseDiscarded(_queue.DropOutside(low, high));
    }

    private async Task RunReadPumpAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try { await _pendingJobs.WaitAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }

            // Dispose releases permits to wake the lanes; a lane woken that way must not dequeue.
            if (ct.IsCancellationRequested) return;

            // On a failed dequeue the permit this lane holds accounts for one of
            // the discarded jobs, so one permit fewer is taken back.
            if (!_queue.TryDequeue(_time.GetTimestamp(), out var job, out int discarded))
            {
                // With discarded = 3 the lane takes back 2 permits: its own wait already consumed
                // the third.
                ReleaseDiscarded(discarded, permits: discarded - 1);
                continue;
            }

            // Only the popped permit was accounted for by the wait above, so
            // take back the discarded ones in step.
            ReleaseDiscarded(discarded);

            await ProcessAsync(job, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    ///   Reserves a decode slot, reads one page and hands it to the decode lane.
    ///   Several of these run at once - one per
    ///   <see cref="PageSchedulerOptions.ReadParallelism"/>. Nothing here decodes.
    /// </summary>
    private async ValueTask ProcessAsync(PageJob job, CancellationToken ct)
    {
        if (!_host.TryBeginJob(in job))
        {
            // Superseded or cancelled between dequeue and here.
            _queue.Complete(job.Index, job.Tier);
            MarkDone();
            return;
        }

        // Reserve the decode slot BEFORE reading, so the pages held between read
        // and decode are bounded by the slot count.
        bool handedOff = false;
        try
        {
            await _handoff.ReserveAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // No slot was reserved, so no slot is released here.
            Finish(job);
            return;
        }

        PageData? data = null;
        try
        {
            data = await _host.ReadPageAsync(job.Index, ct).ConfigureAwait(false);

            if (data is null)
            {
                _host.OnJobFailed(in job, SourceError.IoFailure);
                return;
            }

            handedOff = _handoff.TryPublish(in job, data);
            if (!handedOff)
            {
                _host.OnJobFailed(in job, SourceError.IoFailure);
            }
            // On success `data` belongs to the decode lane now.
        }
        catch (OperationCanceledException)
        {
            // Expected on cancel / dispose - not an error.
        }
        catch (Exception)
        {
            // A failed read ends this job only; the lane keeps serving the queue.
            _host.OnJobFailed(in job, SourceError.IoFailure);
        }
        finally
        {
            // Exactly one side finishes each job: this block when the handoff did not happen, the
            // decode loop when it did.
            if (!handedOff)
            {
                // Nobody downstream holds this page: return the bytes and the slot.
                data?.Dispose();
                _handoff.ReleaseSlot();
                Finish(job);
            }
        }
    }

    private void RunDecodeLoop()
    {
        var ct = _shutdown.Token;

        while (!ct.IsCancellationRequested)
        {
            // A wake-up from dispose or a null page takes no slot, so nothing is released; the
            // loop rechecks cancellation.
            if (!_handoff.TryTake(ct, out var job, out var data) || data is null) continue;

            try
            {
                _host.DecodePage(in job, data);
            }
            finally
            {
                // Give the decode slot back only after the decode has finished.
                _handoff.ReleaseSlot();
                Finish(job);
            }
        }
    }

    private async Task RunHeaderPumpAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try { await _headerPending.WaitAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }

            int index;
            lock (_headerGate)
            {
                if (!_headerQueue.TryDequeue(out index))
                {
                    // A permit with no index, as dispose releases, still discharges a busy count.
                    MarkDone();
                    continue;
                }
            }

            try { await _host.ScanHeaderAsync(index, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { MarkDone(); break; }
            // A failed scan leaves that page's size unknown; the pump goes on with the next one.
            catch (Exception) { }

            MarkDone();
        }
    }

    // --- helpers -------------------------------------------------------------

    /// <summary>
    ///   An absolute point in time, as provider ticks, or <c>0</c> when the
    ///   speculative deadline is disabled.
    /// </summary>
    private long DeadlineTimestamp()
    {
        var deadline = _options.SpeculativeDeadline;
        if (deadline <= TimeSpan.Zero) return 0;
        // Seconds times ticks per second gives provider ticks. For 3 s at 10,000,000 ticks per
        // second, 30,000,000 ticks are added.
        return _time.GetTimestamp() + (long)(deadline.TotalSeconds * _time.TimestampFrequency);
    }

    private void Finish(in PageJob job)
    {
        // The queue entry is completed before the host is told, so the host sees the page as no
        // longer in flight.
        _queue.Complete(job.Index, job.Tier);

        _host.OnJobFinished(in job);

        MarkDone();
    }

    /// <summary>
    ///   Takes back one permit and marks one job done for each discarded job.
    /// </summary>
    private void ReleaseDiscarded(int discarded) => ReleaseDiscarded(discarded, discarded);

    /// <summary>
    ///   Discards counted with a separate number of permits to take back.
    /// </summary>
    private void ReleaseDiscarded(int discarded, int permits)
    {
        for (int i = 0; i < permits; i++)
            _pendingJobs.Wait(0);

        for (int i = 0; i < discarded; i++)
            MarkDone();
    }

    private void MarkBusy()
    {
        // Counter and event change under one lock, so a concurrent MarkDone cannot Set the event
        // after this Reset.
        using var scope = _idleGate.EnterScope();
        if (Interlocked.Increment(ref _outstanding) > 0)
            _idle.Reset();
    }

    private void MarkDone()
    {
        using var scope = _idleGate.EnterScope();
        // The event is set only when the count reaches zero or below; any outstanding work keeps
        // callers waiting.
        if (Interlocked.Decrement(ref _outstanding) > 0) return;
        _idle.Set();
    }
}
