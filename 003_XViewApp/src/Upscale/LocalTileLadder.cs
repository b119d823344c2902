using System.Globalization;

namespace XView.App.Upscale;

/// <summary>
/// Which tile sizes to try when a model will not fit the device in one pass.
///
/// Tiling is what makes a too-small device usable at all — each tile is upscaled
/// separately, so the engine's working set is one tile plus its output rather than the
/// whole image.
///
/// The engine's own default (0 = automatic, sized to the device) is tried first because
/// most machines pass it and the reader should not be made to choose a quality they did
/// not need. Retrying is still offered because a refused run says so — without a retry
/// every such single-shot failure would read as a dead engine.
/// </summary>
internal static class LocalTileLadder
{
    /// <summary>Passed when the engine picks its own thread count; no <c>-j</c> argument is emitted.</summary>
    internal const int EngineDefaultThreads = 0;

    /// <summary>
    /// Automatic, then three smaller tile sizes.
    ///
    /// Strictly decreasing on purpose: nothing is gained by offering a tile that takes up
    /// more memory than the one already refused, and each attempt costs a whole engine
    /// process.
    /// </summary>
    internal static readonly int[] Sizes = [LocalUpscaleArguments.AutoTile, 256, 128, 64];

    /// <summary>
    /// Only a device refusal is worth another attempt: cancellation is the reader's own
    /// decision, and an engine or output failure is not helped by a smaller tile.
    /// </summary>
    internal static bool ShouldRetry(UpscaleError error) => error == UpscaleError.ModelRejectedByGpu;

    /// <summary>
    /// Parallelism is set explicitly only for the small tiles; larger and automatic tiles
    /// leave it to the engine.
    /// </summary>
    internal static int ProcessThreadsFor(int tileSize) => tileSize is > 0 and <= 128 ? 3 : EngineDefaultThreads;

    /// <summary>
    /// The sizes that were tried, for the message shown when every rung fails.
    /// </summary>
    internal static string DescribeAttempts(IEnumerable<int> tried) =>
        string.Join(", ", tried.Select(t => t == LocalUpscaleArguments.AutoTile ? "자동" : t.ToString(CultureInfo.InvariantCulture)));
}
