namespace XView.Core.Sources;

/// <summary>
/// 경로 구분 치환 + 선행 "/"와 "./" 제거. 제거를 되풀이하므로 새로 생긴 선행 "./"도 벗긴다.
/// </summary>
internal static class EntryPathNormalizer
{
    public static string Normalize(string name)
    {
        ArgumentNullException.ThrowIfNull(name);

        var path = name.Replace('\\', '/');
        var start = 0;

        while (start < path.Length)
        {
            if (path[start] == '/')
            {
                start++;

                continue;
            }

            // A lone "." or a name like ".hidden" stops the stripping, because only a "./" pair is
            // removed.
            if (path[start] != '.' || start + 1 >= path.Length || path[start + 1] != '/')
            {
                break;
            }

            start += 2;
        }

        // A name made only of slashes and "./" becomes an empty string.
        return start == 0 ? path : path[start..];
    }
}
