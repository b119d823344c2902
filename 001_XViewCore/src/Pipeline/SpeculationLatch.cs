namespace XView.Core.Pipeline;

/// <summary>
/// 추측 경로를 여는 조건을 계산하는 래치. 한 번 열리면 닫히지 않는다.
/// </summary>
internal sealed class SpeculationLatch
{
    private int _open;

    internal bool IsOpen => Volatile.Read(ref _open) != 0;

    /// <summary>
    /// <paramref name="visibleSettled"/> — 가시 파티션의 일이 끝났을 때 true.
    /// 이미 열려 있거나 두 조건 중 하나가 참이면 래치를 열고 true를 돌려준다.
    /// </summary>
    internal bool Observe(bool visibleSettled, bool anyWorkFinished)
    {
        // Reads and writes are not one atomic step, but since the latch only moves from closed to
        // open, a race can at worst open it twice.
        var open = ShouldOpen(IsOpen, visibleSettled, anyWorkFinished);
        if (open)
            Volatile.Write(ref _open, 1);
        return open;
    }

    internal static bool ShouldOpen(bool open, bool visibleSettled, bool anyWorkFinished) =>
        open || visibleSettled || anyWorkFinished;
}
