/*
 * Opens a folder, or a single image file, as a FolderPageSource. A file path is resolved to its
 * parent folder, which becomes the root, and the file is remembered as the initial page. OpenCore
 * works synchronously and maps file-system exceptions to failed results. Assemble then scans the
 * root and applies the size and emptiness checks.
 */
using XView.Abstractions;

namespace XView.Core.Sources;

/// <summary>
/// 폴더와 로컬 이미지 파일을 여는 공급자. 아카이브는 다른 팩토리가 담당한다.
/// </summary>
public sealed class FolderPageSourceFactory : IPageSourceFactory
{
    /// <summary>이 팩토리의 권장 우선순위.</summary>
    public const int RecommendedPriority = 10;

    public string Name => "folder";

    /// <summary>
    /// The decision looks only at whether the path is a directory or carries an image file name;
    /// file contents are never read.
    /// </summary>
    public bool CanOpen(in SourceProbe probe) => probe.IsDirectory || ImageEntryClassifier.IsImageName(Path.GetFileName(probe.Path));

    /// <summary>
    /// Argument and cancellation exceptions from OpenCore are thrown straight out of this call
    /// rather than carried in the returned ValueTask.
    /// </summary>
    public ValueTask<OpenResult> OpenAsync(BookId id, string path, in OpenOptions options, CancellationToken ct)
    {
        // 동기로 조립해 완료된 ValueTask로 돌려준다.
        return new ValueTask<OpenResult>(OpenCore(id, path, in options, ct));
    }

    private static OpenResult OpenCore(BookId id, string path, in OpenOptions options, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        ct.ThrowIfCancellationRequested();

        try
        {
            string root;
            string? initialFile = null;

            // A directory is tested first, so a folder path is never treated as a file.
            if (Directory.Exists(path))
            {
                root = Path.GetFullPath(path);
            }
            else if (File.Exists(path))
            {
                if (!ImageEntryClassifier.IsImageName(Path.GetFileName(path.AsSpan())))
                {
                    return OpenResult.Fail(OpenError.UnsupportedFormat, "이미지 파일이 아닙니다");
                }

                initialFile = Path.GetFullPath(path);

                var directory = Path.GetDirectoryName(initialFile);

                // If no parent can be derived from the full path, the open fails instead of
                // scanning an unknown root.
                if (string.IsNullOrEmpty(directory))
                {
                    return OpenResult.Fail(OpenError.NotFound, "부모 폴더를 찾을 수 없습니다");
                }

                root = directory;
            }
            else
            {
                return OpenResult.Fail(OpenError.NotFound, path);
            }

            return Assemble(id, root, initialFile, in options, ct);
        }
        catch (UnauthorizedAccessException ex)
        {
            return OpenResult.Fail(OpenError.AccessDenied, ex.Message);
        }
        catch (DirectoryNotFoundException ex)
        {
            return OpenResult.Fail(OpenError.NotFound, ex.Message);
        }
        catch (IOException ex)
        {
            return OpenResult.Fail(OpenError.IoFailure, ex.Message);
        }
    }

    private static OpenResult Assemble(BookId id, string root, string? initialFile, in OpenOptions options, CancellationToken ct)
    {
        var limits = SourceOpenLimits.From(in options);
        var scan = FolderScan.Run(root, initialFile, ct);

        // The total-size limit applies only to folder opens; opening through a single file skips
        // it.
        if (initialFile is null && scan.TotalBytes > limits.MaxTotalBytes)
        {
            return OpenResult.Fail(OpenError.TooLarge, "폴더 전체 크기가 방어 한도를 넘습니다");
        }

        if (scan.Pages.Length == 0)
        {
            return OpenResult.Fail(OpenError.Empty, "이미지 파일이 0장입니다");
        }

        return OpenResult.Ok(new FolderPageSource(id, root, scan, limits.MaxEntryBytes));
    }
}
