/*
 * Enums shared by the upscaling code name the engine kind, archive compression level, upscale
 * target, result-apply route, and error codes for upscaling and file replacement.
 */
namespace XView.App.Upscale;

public enum UpscaleEngineKind
{
    Local,
    Remote
}

public enum UpscaleArchiveCompression
{
    Fastest,
    Normal,
    Smallest
}

internal enum UpscaleTarget { CurrentImage, WholeArchive }
/// <summary>
/// Refused is the zero value, so a route left at its default means refused.
/// </summary>
internal enum UpscaleApplyRoute { Refused, ArchiveEntry, WholeBook, LooseFile }

internal enum UpscaleError
{
    None, InvalidConfiguration, SourceUnavailable, ServerRejected,
    InvalidResponse, DownloadFailed, Canceled, NetworkFailure, WriteFailure,
    EngineMissing, GpuUnavailable, ModelRejectedByGpu, EngineFailed,
    ScaleUnsupported
}

internal enum UpscaleReplacementError
{
    None, SourceMissing, ResultMissing, DestinationExists, AccessDenied,
    IoFailure, EntryUnknown
}
