using System.IO.Enumeration;

namespace XView.Core.Library;

/// <summary>
/// 파일 이름 걸름 — 세미콜론으로 나눈 와일드카드 패턴 모음으로만 거른다.
/// </summary>
public static class BookNameFilter
{
    /// <summary>
    /// <paramref name="names"/>에서 <paramref name="expression"/>의 패턴 하나라도 맞는 이름만 남긴다.
    /// 패턴이 없으면 모두 남긴다. 대소문자는 가리지 않는다.
    /// </summary>
    public static string[] Apply(IReadOnlyList<string> names, string? expression)
    {
        ArgumentNullException.ThrowIfNull(names);

        // Empty and whitespace-only segments are dropped. For example, " ; *.zip ;" yields the
        // single pattern "*.zip".
        string[] patterns = (expression ?? string.Empty).Split(
            ';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (patterns.Length == 0)
        {
            // A copy is returned even when nothing is filtered, so callers never share the input
            // list.
            return [.. names];
        }

        // Patterns use the simple * and ? syntax. Surviving names keep their input order.
        return [.. names.Where(name => patterns.Any(
            pattern => FileSystemName.MatchesSimpleExpression(pattern.AsSpan(), name.AsSpan(), ignoreCase: true)))];
    }
}
