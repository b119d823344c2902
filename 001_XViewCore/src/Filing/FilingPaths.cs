namespace XView.Core.Filing;

/// <summary>
/// 옮길 목표 경로와 되돌리는 목표 경로를 정한다. 파일을 옮기거나 쓰지 않는다.
/// </summary>
static class FilingPaths
{
    internal readonly record struct Plan(FilingOutcome Outcome, string SourcePath, string? TargetPath, string? Detail)
    {
        /// <summary>대상 경로 없이 실패한 계획이다.</summary>
        internal static Plan Fail(FilingOutcome outcome, string source, string? detail = null)
            => new(outcome, source, null, detail);
    }

    /// <summary>같은 이름이 이미 있을 때 번호로 오를 수 있는 상한이다.</summary>
    const int MaxSuffix = 999;

    /// <summary>
    /// 원본·대상·책 경로를 따진 보관 계획을 만든다. 원본 → 책 → 대상의 순으로 본다.
    /// </summary>
    internal static Plan Create(FilingRequest request)
    {
        // A blank or whitespace source path fails first as SourceMissing; null is reported with an
        // empty source path so the plan never carries null.
        if (string.IsNullOrWhiteSpace(request.ArchivePath)) return Plan.Fail(FilingOutcome.SourceMissing, request.ArchivePath ?? string.Empty, "원본 경로가 비었다");
        if (string.IsNullOrWhiteSpace(request.DestinationFolder)) return Plan.Fail(FilingOutcome.DestinationNotConfigured, request.ArchivePath, "대상 폴더가 설정되지 않았다");
        if (!TryNormalize(request.ArchivePath, out var source, out var sourceError))
            return Plan.Fail(sourceError, request.ArchivePath, "원본 경로를 해석할 수 없다");
        // A missing or unparsable open book path counts as a mismatch, so only the file that is
        // actually open can be filed.
        if (!TryNormalize(request.OpenBookPath ?? string.Empty, out var openBook, out _) || !AreSamePath(source, openBook))
            return Plan.Fail(FilingOutcome.NotTheOpenBook, source, "요청 경로가 열려 있는 책과 다르다");
        // Only PathTooLong is kept as its own outcome; every other parse failure of the folder
        // becomes DestinationInvalid.
        if (!TryNormalize(request.DestinationFolder, out var destinationFolder, out var destinationError))
            return Plan.Fail(destinationError == FilingOutcome.PathTooLong ? FilingOutcome.PathTooLong : FilingOutcome.DestinationInvalid,
                source, "대상 폴더 경로를 해석할 수 없다");
        return CreateForExisting(source, destinationFolder, request.Collision);
    }

    /// <summary>정규화된 경로로 원본과 대상 폴더를 확인하고 계획을 만든다.</summary>
    static Plan CreateForExisting(string source, string destinationFolder, CollisionPolicy collision)
    {
        if (!File.Exists(source)) return Plan.Fail(FilingOutcome.SourceMissing, source, "원본이 없다");
        // A file standing where the folder should be is told apart from a folder that does not
        // exist.
        if (!Directory.Exists(destinationFolder)) return Plan.Fail(File.Exists(destinationFolder) ? FilingOutcome.DestinationNotADirectory : FilingOutcome.DestinationMissing, source, destinationFolder);
        var current = Path.GetDirectoryName(source);
        // Filing into the folder the file already sits in would only rename it onto itself, so it
        // is refused.
        if (current is not null && AreSamePath(current, destinationFolder)) return Plan.Fail(FilingOutcome.DestinationSameAsSource, source, destinationFolder);
        return ResolveTarget(source, destinationFolder, collision);
    }

    /// <summary>
    /// 되돌림 계획 — 원본은 옮겨 둔 파일이고 대상은 원래 있던 경로다.
    /// </summary>
    internal static Plan CreateForRestore(string filedPath, string originalPath)
    {
        var originalFolder = Path.GetDirectoryName(originalPath);
        var known = !string.IsNullOrEmpty(originalFolder);
        // 놓인 자리의 판정은 FilingUndoDecision 한 곳에 모였다.
        var decision = FilingUndoDecision.Resolve(File.Exists(filedPath), known, known && Directory.Exists(originalFolder!), known && Occupied(originalPath));
        return decision switch
        {
            FilingOutcome.Filed => new Plan(FilingOutcome.Filed, filedPath, originalPath, null),
            FilingOutcome.SourceMissing => Plan.Fail(decision, filedPath, "옮겨 둔 파일이 그 자리에 없다"),
            FilingOutcome.DestinationMissing => Plan.Fail(decision, filedPath, originalFolder),
            _ => Plan.Fail(decision, filedPath, originalPath),
        };
    }

    /// <summary>
    /// 같은 볼륨인지 — 둘 중 하나의 루트를 알 수 없으면 다른 볼륨으로 친다.
    /// </summary>
    internal static bool AreSameVolume(string a, string b)
    {
        // A relative or rootless path gives an empty root, which makes the two paths count as
        // different volumes.
        var rootA = Path.GetPathRoot(a);
        var rootB = Path.GetPathRoot(b);
        return !string.IsNullOrEmpty(rootA) && !string.IsNullOrEmpty(rootB)
            && string.Equals(rootA, rootB, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>경로를 정규화한다. 해석할 수 없는 경로는 분류까지 함께 돌려준다.</summary>
    internal static bool TryNormalize(string path, out string full, out FilingOutcome error)
    {
        try
        {
            // The trailing separator is trimmed so that "C:\a\" and "C:\a" normalize to the same
            // string.
            full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
            // Filed stands for "no error" here; callers read the error only when this returns
            // false.
            error = FilingOutcome.Filed;
            return true;
        }
        catch (PathTooLongException)
        {
            full = string.Empty;
            error = FilingOutcome.PathTooLong;
            return false;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
        {
            // 해석할 수 없는 경로는 잘못된 대상으로 친다.
            full = string.Empty;
            error = FilingOutcome.DestinationInvalid;
            return false;
        }
    }

    /// <summary>경로가 같은지 본다 — 끝 구분자와 대소문자는 무시한다.</summary>
    internal static bool AreSamePath(string a, string b) => string.Equals(Path.TrimEndingDirectorySeparator(a), Path.TrimEndingDirectorySeparator(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>같은 이름 정책으로 보관 사본의 자리를 정한다.</summary>
    static Plan ResolveTarget(string source, string destinationFolder, CollisionPolicy collision)
    {
        var name = Path.GetFileName(source);
        var first = Path.Combine(destinationFolder, name);
        // The plain name is checked first; the collision policy applies only when it is taken.
        if (!Occupied(first)) return new Plan(FilingOutcome.Filed, source, first, null);
        return collision switch
        {
            CollisionPolicy.Skip => Plan.Fail(FilingOutcome.Skipped, source, first),
            CollisionPolicy.Report => Plan.Fail(FilingOutcome.NameCollision, source, first),
            _ => ResolveNumbered(source, destinationFolder, name),
        };
    }

    /// <summary>이름 (2).ext … 이름 (999).ext 까지 비는 첫 자리를 고른다.</summary>
    static Plan ResolveNumbered(string source, string destinationFolder, string name)
    {
        // 번호는 확장자 앞에 붙는다(이름 (2).ext).
        var stem = Path.GetFileNameWithoutExtension(name);
        var extension = Path.GetExtension(name);
        // Numbering starts at 2, because the unnumbered name counts as the first copy. At most 998
        // candidates are tried.
        for (var n = 2; n <= MaxSuffix; n++)
        {
            // For "book.cbz" this gives "book (2).cbz"; for a name with no extension it gives
            // "book (2)".
            var candidate = Path.Combine(destinationFolder, $"{stem} ({n}){extension}");
            if (!Occupied(candidate)) return new Plan(FilingOutcome.Filed, source, candidate, null);
        }
        // When every number is taken, the result is NameCollision, the same outcome as the Report
        // policy.
        return Plan.Fail(FilingOutcome.NameCollision, source, $"번호 붙이기 상한을 넘었다");
    }

    /// <summary>이름이 이미 있는지 — 파일뿐 아니라 폴더도 센다(같은 이름의 폴더가 자리를 막는다).</summary>
    static bool Occupied(string path) => File.Exists(path) || Directory.Exists(path);
}
