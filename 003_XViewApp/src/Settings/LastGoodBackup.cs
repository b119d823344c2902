namespace XView.App.Settings;

/// <summary>
/// 마지막으로 문제없이 읽힌 설정 파일의 사본. 원본이 망가지면 여기서 되살린다.
/// </summary>
public static class LastGoodBackup
{
    /// <summary>settings.json → settings.lastgood.json, beside the original.</summary>
    public static string PathFor(string path) => Path.ChangeExtension(path, ".lastgood.json");

    /// <summary>
    /// Stores the bytes that just parsed. The backup is a convenience: failing to write it must not
    /// fail the load that succeeded.
    /// </summary>
    public static async Task CaptureAsync(string path, ReadOnlyMemory<byte> content, CancellationToken cancellationToken)
    {
        try
        {
            await AtomicFileWriter.WriteAsync(PathFor(path),
                (stream, token) => stream.WriteAsync(content, token).AsTask(), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
        }
    }
}
