namespace XView.App.Composition;

// The budget covers process-wide RGBA pixel memory. The user's setting is megabytes; a value
// of zero or less selects the automatic budget, one eighth of the memory available to the
// process, clamped between the minimum and maximum below.
internal static class PixelBudgetPolicy
{
    internal const long MinimumBytes = 384L * 1024L * 1024L;          // draw path + one decode headroom
    internal const long MaximumBytes = 2048L * 1024L * 1024L;         // upper bound of the automatic budget
    internal const int InstalledMemoryDivisor = 8;                    // one eighth of available memory
    private const long BytesPerMegabyte = 1024L * 1024L;

    internal static long Resolve(int userMegabytes)
    {
        // Example: 512 gives 536,870,912 bytes; the multiply is done in long, so large settings do
        // not overflow int.
        return userMegabytes <= 0 ? RecommendForMachine() : userMegabytes * BytesPerMegabyte;
    }

    internal static long RecommendForMachine()
    {
        // The total memory the runtime reports as available to the process.
        return Recommend(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes);
    }

    internal static long Recommend(long installedBytes)
    {
        // An unknown or zero report falls back to the maximum rather than the minimum.
        return installedBytes <= 0
            ? MaximumBytes
            : Math.Clamp(installedBytes / InstalledMemoryDivisor, MinimumBytes, MaximumBytes);
    }
}
