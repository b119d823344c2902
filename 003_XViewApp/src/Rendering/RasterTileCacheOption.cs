namespace XView.App.Rendering;

using System.Globalization;

/// <summary>how much of the tile dictionary may be kept</summary>
/// <remarks>
/// the variable is a size in MiB, capped at 4096; a value of 1 selects the default budget, and an
/// empty or invalid value leaves the choice to the caller.
/// </remarks>
internal static class RasterTileCacheOption
{
    internal const string VariableName = "XVIEW_TILE_CACHE";

    internal static long Resolve()
    {
        var value = Environment.GetEnvironmentVariable(VariableName);
        if (string.IsNullOrWhiteSpace(value))
        {
            return 0;
        }

        if (!long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var megabytes) || megabytes <= 0)
        {
            return 0;
        }

        // For example, 512 gives 512 << 20 = 536870912 bytes, and 10000 is capped at 4096 MiB,
        // which is 4 GiB. A return of 0 means no value was set.
        return megabytes == 1 ? RasterTileStore.DefaultBudgetBytes : Math.Min(megabytes, 4096) << 20;
    }
}
