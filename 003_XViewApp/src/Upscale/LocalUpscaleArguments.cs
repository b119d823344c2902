using System.Globalization;

namespace XView.App.Upscale;

/// <summary>
/// Turns "make this page bigger with this model" into the exact arguments the upscale
/// engine's command line expects.
///
/// This is a pure function, so the arguments — the part that silently goes wrong when a
/// flag changes — can be checked without running the real binary.
/// </summary>
internal static class LocalUpscaleArguments
{
    /// <summary>
    /// Leaves the tile size to the engine: no <c>-t</c> argument is emitted.
    /// </summary>
    internal const int AutoTile = 0;

    /// <summary>
    /// The argument list for one upscale, or <see langword="null"/> when
    /// <paramref name="scale"/> is outside the model's supported range.
    /// <paramref name="tileSize"/> is passed only when it is a manual size:
    /// <see cref="AutoTile"/> (0) leaves the engine's own heuristic in charge, and that is
    /// emitted as an absent <c>-t</c> rather than as "0".
    /// </summary>
    internal static IReadOnlyList<string>? TryBuild(
        string inputPath,
        string outputPath,
        string modelDirectory,
        LocalUpscaleModel model,
        int scale,
        string outputFormat,
        int tileSize = AutoTile,
        int processThreads = LocalTileLadder.EngineDefaultThreads)
    {
        ArgumentNullException.ThrowIfNull(model);

        // An unsupported scale yields null before any argument is built, and no partial list is
        // returned.
        if (!model.Supports(scale))
        {
            return null;
        }

        // The fixed part is twelve entries; the capacity leaves room for one optional flag pair,
        // and the list grows if both are added.
        var arguments = new List<string>(14)
        {
            "-i", inputPath,
            "-o", outputPath,
            "-n", model.Name,
            "-m", modelDirectory,
            "-s", scale.ToString(CultureInfo.InvariantCulture),
            "-f", NormalizeFormat(outputFormat),
        };

        // 0 and below are the engine's own default, so the flag is simply left off.
        if (tileSize > 0)
        {
            arguments.Add("-t");
            // For example, a tile size of 128 adds "-t" and "128".
            arguments.Add(tileSize.ToString(CultureInfo.InvariantCulture));
        }

        // "load:proc:save" is the engine's own format for this flag: loading stays at one
        // thread, processing and saving both take the requested value.
        if (processThreads > 0)
        {
            var text = processThreads.ToString(CultureInfo.InvariantCulture);
            arguments.Add("-j");
            // For example, processThreads 3 yields "-j" followed by "1:3:3".
            arguments.Add($"1:{text}:{text}");
        }

        return arguments;
    }

    /// <summary>
    /// The engine only writes three formats. A request for any other format degrades to
    /// PNG rather than handing the engine an unknown value.
    /// </summary>
    private static string NormalizeFormat(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "jpg" or "jpeg" => "jpg",
        "webp" => "webp",
        _ => "png",
    };
}
