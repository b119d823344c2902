namespace XView.App.Startup;

/// <summary>명령 줄로 받은 경로들. 다른 프로세스로 넘어갈 수 있으므로 절대 경로로 바꾼다.</summary>
internal static class CommandLinePaths
{
    internal static IReadOnlyList<string> Current() => From(Environment.GetCommandLineArgs().Skip(1));

    /// <summary>
    /// Blank arguments and "--" switches (Velopack's hooks among them) are not paths; the rest
    /// resolve against this process's current folder, which the receiving process does not share.
    /// </summary>
    internal static IReadOnlyList<string> From(IEnumerable<string> arguments) =>
        arguments
            .Where(argument => !string.IsNullOrWhiteSpace(argument) && !argument.StartsWith("--", StringComparison.Ordinal))
            .Select(argument => Path.GetFullPath(argument.Trim()))
            .ToArray();
}
