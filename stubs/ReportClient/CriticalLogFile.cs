// Part of the stand-in for the maker's report client library (see ReportClient.cs).
using System.Globalization;
using System.Text;

namespace ZalnoRel.Report.Client;

/// <summary>
/// The critical log: the last failure that took the application down, kept for the next launch
/// to offer as a <see cref="ReportRequestType.Critical"/> report.
/// </summary>
public static class CriticalLogFile
{
    /// <summary>
    /// Replaces the file with this failure. File errors are left to the caller, which is itself
    /// handling a failure and decides which of them it can ignore.
    /// </summary>
    public static void TryWrite(string path, string source, Exception exception)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(exception);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        string text = string.Create(CultureInfo.InvariantCulture,
            $"time={DateTimeOffset.Now:O}{Environment.NewLine}source={source}{Environment.NewLine}{exception}{Environment.NewLine}");
        File.WriteAllText(path, text, Encoding.UTF8);
    }
}
