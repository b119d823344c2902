/*
 * Checks that the path exists, runs the blocking ArchiveInspector.Inspect on the thread pool, and
 * lets ArchiveSourceBuilder.Build turn the inspection into the result.
 */
using XView.Abstractions;
using XView.Core.Archives;

namespace XView.Core.Sources;

/// <summary>
/// 아카이브 소스의 진입점. 포맷별 검사를 스레드풀로 보내고 그 결과로 소스를 조립한다.
/// </summary>
internal static class ArchiveSourceOpener
{
    public static async ValueTask<OpenResult> OpenAsync(
        ArchiveFormat format, BookId id, string path, OpenOptions options, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        ct.ThrowIfCancellationRequested();

        if (!File.Exists(path))
        {
            return OpenResult.Fail(OpenError.NotFound, path);
        }

        // The token only stops the work from starting; Inspect itself never receives it, so a
        // running inspection finishes.
        var inspection = await Task.Run(() => ArchiveInspector.Inspect(format, path, in options), ct).ConfigureAwait(false);

        return ArchiveSourceBuilder.Build(id, format, path, in options, inspection);
    }
}
