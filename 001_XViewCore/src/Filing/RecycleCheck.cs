/*
 * Holds one recycle-bin verdict along with the byte counts it was judged from.
 */
namespace XView.Core.Filing;

public readonly record struct RecycleCheck(RecycleEligibility Eligibility, long RequiredBytes, long AvailableBytes, long MaxCapacityBytes) {
    /// <summary>
    /// InsufficientFree still counts as recyclable, since older bin items get evicted to make room.
    /// </summary>
    public bool CanRecycle => Eligibility is RecycleEligibility.Eligible or RecycleEligibility.InsufficientFree;
    public bool EvictsOlderItems => Eligibility == RecycleEligibility.InsufficientFree;
}
