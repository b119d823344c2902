namespace XView.App.Upscale;

/// <summary>
/// Where the optional local upscale engine lives on disk.
///
/// The engine is deliberately not part of XView's own installation: it is a separate
/// download with its own model files that most readers never ask for. XView only needs
/// to know, cheaply and without loading anything, whether the engine is there.
/// </summary>
internal sealed class LocalEngineLayout
{
    private const string FolderName = "Upscale";
    private const string ExecutableName = "realesrgan-ncnn-vulkan.exe";
    private const string ModelsFolderName = "models";

    /// <summary>
    /// Only combines paths; nothing touches the disk until HasEngine or HasModel is read, and each
    /// read checks again.
    /// </summary>
    internal LocalEngineLayout(string baseDirectory)
    {
        var folder = System.IO.Path.Combine(baseDirectory, FolderName);
        ExecutablePath = System.IO.Path.Combine(folder, ExecutableName);
        ModelDirectory = System.IO.Path.Combine(folder, ModelsFolderName);
    }

    /// <summary>Where the engine is expected to be deployed.</summary>
    internal static LocalEngineLayout Deployed { get; } = new(AppContext.BaseDirectory);

    internal string ExecutablePath { get; }

    internal string ModelDirectory { get; }

    /// <summary>True once the engine itself is on disk, whether or not any model is.</summary>
    internal bool HasEngine => File.Exists(ExecutablePath);

    internal bool HasModel(LocalUpscaleModel model, int scale)
    {
        ArgumentNullException.ThrowIfNull(model);

        // A multi-scale family stores each of its strengths under a scale-suffixed name;
        // a single-file model stores its one file under its own name.
        var file = model.Scales.Length > 1 ? $"{model.Name}-x{scale}" : model.Name;
        // A model counts as present only when both files exist. For example, a model named m with
        // scales 2 and 4, asked for scale 4, needs m-x4.bin and m-x4.param.
        return File.Exists(Path.Combine(ModelDirectory, file + ".bin")) &&
               File.Exists(Path.Combine(ModelDirectory, file + ".param"));
    }
}
