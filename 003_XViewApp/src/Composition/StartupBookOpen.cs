using XView.Abstractions;

namespace XView.App.Composition;

/// <summary>
/// 열기를 UI 스레드 밖에서 시작한다. 시작할 때 넘긴 책(명령 줄, 지난번 책)은 창이 준비되기 전에
/// 미리 열리기 시작하고, 창은 그 결과를 나중에 받아 쓴다.
/// </summary>
internal static class StartupBookOpen
{
    internal static Task<BookOpenResult> BeginAsync(BookOpener opener, string path, Func<string, bool> exists,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(opener);
        ArgumentNullException.ThrowIfNull(exists);
        return Task.Run(() => exists(path)
            ? opener.OpenAsync(path, cancellationToken)
            : Task.FromResult(BookOpenResult.Fail(Path.GetFileName(path), OpenError.NotFound, path)),
            cancellationToken);
    }
}
