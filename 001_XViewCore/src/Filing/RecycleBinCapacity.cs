namespace XView.Core.Filing;

using System;

/// <summary>파일이 휴지통에 들어가는지 미리 알아보는 순수 판정</summary>
/// <remarks>
/// 파일 크기와 휴지통의 최대·사용 크기는 값으로 들어와야 한다. 이 판정은 아무 조치도 하지 않는다
/// </remarks>
public static class RecycleBinCapacity {
    public static RecycleCheck Evaluate(long sizeBytes, long maxCapacityBytes, long usedBytes, bool recyclingDisabled, bool volumeRecycles) {
        // A non-positive maximum means no limit is known, and free space is reported as 0 while
        // the file stays eligible.
        var availableBytes = maxCapacityBytes <= 0 ? 0 : Math.Max(0, maxCapacityBytes - usedBytes);
        // Order matters: a volume without a recycle bin wins over the disabled flag, which wins
        // over the size checks.
        if (!volumeRecycles) {
            return new RecycleCheck(RecycleEligibility.VolumeDoesNotRecycle, sizeBytes, availableBytes, maxCapacityBytes);
        }

        if (recyclingDisabled) {
            return new RecycleCheck(RecycleEligibility.DisabledForVolume, sizeBytes, availableBytes, maxCapacityBytes);
        }

        if (maxCapacityBytes <= 0) {
            return new RecycleCheck(RecycleEligibility.Eligible, sizeBytes, availableBytes, maxCapacityBytes);
        }

        // A file larger than the whole bin can never be recycled, whatever is freed.
        if (sizeBytes > maxCapacityBytes) {
            return new RecycleCheck(RecycleEligibility.ExceedsLimit, sizeBytes, availableBytes, maxCapacityBytes);
        }

        if (sizeBytes <= availableBytes) {
            return new RecycleCheck(RecycleEligibility.Eligible, sizeBytes, availableBytes, maxCapacityBytes);
        }

        // Fits the bin but not its free space: still recyclable, at the cost of evicting older
        // items.
        return new RecycleCheck(RecycleEligibility.InsufficientFree, sizeBytes, availableBytes, maxCapacityBytes);
    }

    /// <summary>이만큼을 보태면 휴지통에 남은 공간을 넘는지 판정한다</summary>
    /// <remarks>
    /// 운영체제는 공간이 모자라면 이전 항목을 지워 새 항목이 들어갈 자리를 만든다.
    /// 이 판정이 참이면 되돌릴 수 없는 삭제가 따르니 실행 전에 알린다
    /// </remarks>
    public static bool PlanEvictsOlderItems(long totalBytes, long maxCapacityBytes, long usedBytes, bool recyclingDisabled, bool volumeRecycles) {
        if (!volumeRecycles || recyclingDisabled || maxCapacityBytes <= 0) {
            return false;
        }

        // Example: max 1000, used 900, total 150 exceeds 100 free, so older items would be
        // evicted.
        return totalBytes > Math.Max(0, maxCapacityBytes - usedBytes);
    }
}
