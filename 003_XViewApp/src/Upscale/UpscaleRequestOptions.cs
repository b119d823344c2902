namespace XView.App.Upscale;

/// <summary>
/// <para>
/// What the user asked for on top of the model. The window hands over a plain
/// record and reads a plain record back.
/// </para>
/// </summary>
internal sealed record UpscaleRequestOptions
{
    /// <summary>
    /// Quality, concurrency and archive format bounds live here so the window and the request agree
    /// on one range; the record itself does not clamp, so a caller must keep Quality within 50–100
    /// and Concurrency within 1–4.
    /// </summary>
    internal const int DefaultQuality = 90;
    internal const int MinQuality = 50;
    internal const int MaxQuality = 100;

    internal const int DefaultConcurrency = 4;
    internal const int MinConcurrency = 1;
    internal const int MaxConcurrency = 4;

    internal const string DefaultArchiveFormat = "jpg";

    internal required string ModelId { get; init; } = "digital_art";

    internal required int Scale { get; init; } = 4;

    internal required string OutputFormat { get; init; } = "png";

    internal required int Concurrency { get; init; } = DefaultConcurrency;

    internal required int Quality { get; init; } = DefaultQuality;

    internal required UpscaleArchiveCompression ArchiveCompression { get; init; } = UpscaleArchiveCompression.Normal;

    internal required bool RestoreFace { get; init; }

    internal required bool EnhanceTexture { get; init; }

    internal double FaceFidelity { get; init; } = 0.75;

    internal double TextureStrength { get; init; } = 0.65;
}
