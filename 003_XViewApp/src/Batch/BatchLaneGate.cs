namespace XView.App.Batch;

/// <summary>
/// The heavy image work the viewer runs — AI upscale and recompress — lives on two
/// sequential lanes, and the two never overlap.
///
/// Strong compression is already a quiet machine: its codecs are single-threaded,
/// it holds one image in memory at a time, and it never touches the GPU. Left to
/// run the way the upscaler runs, it leaves the fans at full again and leaves the
/// SSD too hot to reference a decoded image afterwards.
///
/// AI upscale is the opposite: it saturates the GPU and pins the CPU, and its
/// output runs to tens of megabytes per page. Running a recompress queue behind
/// it re-creates the fan-noise complaint from the other side, because nothing
/// about the order suggests that. Translation shares neither bottleneck, so it
/// is the one lane that interleaves with either of these and the one queue the
/// other two never wait on.
///
/// Every entry point that can *start* a task consults this gate first and the
/// menu labels say why. A task that is already running is never interrupted —
/// there is no user-silent preemption; the holder keeps the lane until every
/// task it has started, plus its tail group, has drained.
/// </summary>
public enum BatchLane
{
    /// <summary>No task holds a lane. Anything may start.</summary>
    None,

    /// <summary>The AI upscale queue holds the lane (GPU + CPU heavy, large output).</summary>
    Upscale,

    /// <summary>The recompress queue holds the lane (sequential, memory-heavy).</summary>
    Recompress,

    /// <summary>The translation queue. Deliberately holdable by all lanes.</summary>
    Translate
}

/// <summary>
/// Translate never blocks and is never blocked. Upscale and Recompress exclude each other only.
/// </summary>
public static class BatchLaneGate
{
    /// <summary>
    /// The reason a wanted lane cannot start while another holds one, or null when
    /// it may. Stated about heat and fan noise because that is the observable
    /// consequence, and the label is the first thing a user reads.
    /// </summary>
    public static string? BlockedReason(BatchLane holder, BatchLane wanted)
    {
        // None, the same lane or any Translate involvement returns null, meaning it may start.
        if (holder == BatchLane.None || holder == wanted
            || holder == BatchLane.Translate || wanted == BatchLane.Translate)
        {
            return null;
        }

        // Only two holder values can get this far. Any holder other than Upscale is Recompress.
        return holder == BatchLane.Upscale
            ? "AI 업스케일 대기열이 도는 중입니다. 그것이 끝난 뒤에 다시 압축을 배치할 수 있습니다."
            : "다시 압축 대기열이 도는 중입니다. 그것이 끝난 뒤에 AI 업스케일을 배치할 수 있습니다.";
    }
}
