/*
 * Immutable per-volume recycle-bin figures; Unknown falls back to zero sizes, recycling enabled,
 * not disabled.
 */
namespace XView.Native
{
    public readonly record struct RecycleBinVolume(
        long MaxCapacityBytes,
        long UsedBytes,
        bool RecyclingDisabled,
        bool VolumeRecycles)
    {
        public static RecycleBinVolume Unknown { get; } = new(0L, 0L, false, true);
    }
}
