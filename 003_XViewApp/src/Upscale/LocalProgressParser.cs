using System.Globalization;

namespace XView.App.Upscale;

/// <summary>
/// Reads the engine's own progress output.
///
/// The engine prints progress lines such as <c>83.33%</c> as it works. The number that
/// directly precedes the LAST percent sign in a line is the one that is read.
/// </summary>
internal static class LocalProgressParser
{
    /// <summary>
    /// True when the line carries a percentage; false otherwise so non-progress output can
    /// be ignored without a second check at the call site.
    /// </summary>
    internal static bool TryReadPercent(string line, out double percent)
    {
        percent = 0d;

        if (string.IsNullOrWhiteSpace(line))
        {
            return false;
        }

        var sign = line.LastIndexOf('%');
        // A percent sign at position 0 has nothing before it to read.
        if (sign <= 0)
        {
            return false;
        }

        var start = sign;
        // Only digits and dots are collected, so "-5%" reads as 5 and "1.2.3%" fails to parse.
        while (start > 0 && (char.IsAsciiDigit(line[start - 1]) || line[start - 1] == '.'))
        {
            start--;
        }

        if (start == sign)
        {
            return false;
        }

        if (!double.TryParse(line.AsSpan(start, sign - start), NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
        {
            return false;
        }

        // For example, "120%" is reported as 100.
        percent = Math.Clamp(value, 0d, 100d);
        return true;
    }
}
