namespace XView.Core.Sources;

/// <summary>페이지 번호에서 OS 파일 경로를 찾는다. 범위를 벗어나면 null이다.</summary>
public sealed class FolderPagePaths
{
    private readonly string[] _paths;

    internal FolderPagePaths(string[] paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        _paths = paths;
    }

    public string? AtOrNull(int index)
    {
        // The unsigned cast catches negative indices in the same comparison.
        if ((uint)index >= (uint)_paths.Length)
        {
            return null;
        }

        return _paths[index];
    }
}
