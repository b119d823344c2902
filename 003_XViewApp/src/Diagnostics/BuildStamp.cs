using System;
using System.Reflection;

namespace XView.App.Diagnostics;

/// 실행 파일에 박힌 빌드 신원. 배포된 사본이 이 줄 하나로 스스로를 밝힌다.
/// 파일·시계·환경 변수를 읽지 않는다 — 어셈블리에 박힌 특성만 읽는다.
internal static class BuildStamp
{
    private const string Unknown = "?";

    /// <summary>
    /// Computed once on first use; the assembly attributes cannot change at run time.
    /// </summary>
    private static readonly string Text = Compose();

    /// "XView {버전} · {구성}" 형식의 한 줄.
    internal static string Line => Text;

    private static string Compose()
    {
        Assembly assembly = typeof(BuildStamp).Assembly;
        string? informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        // Prefers the informational version, then the assembly version, then "?".
        string version = informational ?? assembly.GetName().Version?.ToString() ?? Unknown;

        // 표시 꼬리표에서는 '+' 뒤에 붙은 커밋 해시를 뺀다.
        int plus = version.IndexOf('+', StringComparison.Ordinal);
        // plus > 0 keeps a version that begins with '+' unchanged, so the line is never left with
        // an empty version.
        if (plus > 0)
        {
            version = version[..plus];
        }

        string configuration = assembly.GetCustomAttribute<AssemblyConfigurationAttribute>()
            ?.Configuration ?? Unknown;
        return $"XView {version} · {configuration}";
    }
}
