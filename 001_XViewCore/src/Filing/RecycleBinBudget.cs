namespace XView.Core.Filing;

using System;
using System.Collections.Generic;
using System.IO;

using XView.Native;

/// <summary>볼륨별 휴지통 상태 위에 이 인스턴스가 휴지통으로 보낸 바이트를 더해 <see cref="RecycleBinCapacity"/>로 판정한다</summary>
/// <remarks>
/// 휴지통 상태는 볼륨(경로 루트)마다 한 번만 조회하고, 그 뒤에는 <see cref="Commit"/>으로 더한 크기만 반영한다.
/// 셈은 늘기만 하고 다시 조회하지 않는다
/// </remarks>
public sealed class RecycleBinBudget {
    private readonly Func<string, RecycleBinVolume> _probe;

    public RecycleBinBudget() : this(RecycleBinProbe.Probe) { }

    /// <summary>
    /// Roots compare case-insensitively, so "c:\" and "C:\" share one budget.
    /// </summary>
    private readonly Dictionary<string, VolumeBudget> _volumes = new(StringComparer.OrdinalIgnoreCase);

    public RecycleBinBudget(Func<string, RecycleBinVolume> probe) {
        ArgumentNullException.ThrowIfNull(probe);
        _probe = probe;
    }

    /// <summary>이 파일을 휴지통에 넣을 수 있는지, 이미 셈에 더한 크기까지 감안해 판정한다</summary>
    public RecycleCheck Check(string path, long sizeBytes) {
        var budget = For(path);
        // Bytes already committed in this session count as used, since the probed state is never
        // refreshed.
        return RecycleBinCapacity.Evaluate(sizeBytes, budget.Volume.MaxCapacityBytes,
            budget.Volume.UsedBytes + budget.ReservedBytes,
            budget.Volume.RecyclingDisabled, budget.Volume.VolumeRecycles);
    }

    /// <summary>이만큼을 넣으면 기존 항목을 비우게 되는지</summary>
    public bool WouldEvict(string path, long totalBytes) {
        var budget = For(path);
        return RecycleBinCapacity.PlanEvictsOlderItems(totalBytes, budget.Volume.MaxCapacityBytes,
            budget.Volume.UsedBytes + budget.ReservedBytes,
            budget.Volume.RecyclingDisabled, budget.Volume.VolumeRecycles);
    }

    /// <summary>휴지통에 넘긴 파일의 크기를 셈에 더한다</summary>
    public void Commit(string path, long sizeBytes) {
        // Zero or negative sizes are ignored so the reserved total only grows.
        if (sizeBytes <= 0) {
            return;
        }

        For(path).ReservedBytes += sizeBytes;
    }

    private VolumeBudget For(string path) {
        // Paths whose root cannot be resolved all share the empty-string key and therefore one
        // probed state.
        var root = RootOf(path);
        if (!_volumes.TryGetValue(root, out var budget)) {
            // The probe gets the full path, not the root, and runs only on the first lookup for
            // that root.
            budget = new VolumeBudget(_probe(path));
            _volumes[root] = budget;
        }
        return budget;
    }

    private static string RootOf(string path) {
        try {
            return Path.GetPathRoot(Path.GetFullPath(path)) ?? string.Empty;
        } catch (Exception ex) when (ex is ArgumentException or NotSupportedException or System.IO.PathTooLongException or System.IO.IOException) {
            return string.Empty;
        }
    }

    private sealed class VolumeBudget {
        public VolumeBudget(RecycleBinVolume volume) {
            Volume = volume;
        }

        public RecycleBinVolume Volume { get; }
        public long ReservedBytes { get; set; }
    }
}
