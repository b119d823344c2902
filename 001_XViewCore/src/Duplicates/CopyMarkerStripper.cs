namespace XView.Core.Duplicates;

using System;
using System.IO;

/// <summary>복사 표시(" - 복사본", " - Copy", " (1)")를 떼어내 같은 파일을 짐작하기 위한 공용 기준</summary>
/// <remarks>
/// 확장자를 뗀 이름에서 대시 뒤의 "복사본"·"Copy"와 세 자리까지의 " (숫자)" 꼬리를 더 떼어낼 것이 없을 때까지 떼어
/// "책(2) - 복사본"을 "책"으로 만든다. 다 떼면 이름이 비는 경우에는 그 직전에서 멈춘다.
/// <see cref="DuplicateKeepChoice"/>가 이 기준을 쓴다
/// </remarks>
public static class CopyMarkerStripper {
    private const int MaxCopyNumberDigits = 3;

    private static readonly char[] Dashes = ['-', '–', '—'];

    public static string Strip(string fileName) {
        ArgumentNullException.ThrowIfNull(fileName);
        // Trailing spaces are trimmed before stripping so "책 (1) " still matches.
        var body = Path.GetFileNameWithoutExtension(fileName).AsSpan().TrimEnd();
        if (body.IsEmpty) {
            // An empty or whitespace-only body is returned untrimmed, as the extensionless name.
            return Path.GetFileNameWithoutExtension(fileName);
        }

        while (true) {
            var next = StripOnce(body);
            // No change means nothing more to strip; an empty result stops the loop so "Copy"
            // alone is kept, not turned into "".
            if (next.Length == body.Length) {
                break;
            }

            if (next.IsEmpty) {
                break;
            }

            body = next;
        }

        return body.ToString();
    }

    private static ReadOnlySpan<char> StripOnce(ReadOnlySpan<char> body) {
        // Numbers are tried before copy words each round, so "책 - 복사본 (2)" loses " (2)" first,
        // then " - 복사본".
        if (StripCopyNumber(body) is { Length: var numberLength } && numberLength != body.Length) {
            return StripCopyNumber(body);
        }

        if (StripCopyWord(body, "복사본") is { Length: var copyWordLength } && copyWordLength != body.Length) {
            return StripCopyWord(body, "복사본");
        }

        return StripCopyWord(body, "Copy");
    }

    private static ReadOnlySpan<char> StripCopyNumber(ReadOnlySpan<char> body) {
        if (body.IsEmpty || body[^1] != ')') {
            return body;
        }

        var numberStart = body.Length - 2;
        var digits = 0;
        // Scans digits backward from just before ')'.
        while (numberStart >= 0 && char.IsAsciiDigit(body[numberStart])) {
            numberStart--;
            digits++;
        }

        // Four or more digits, like "(2024)", are kept as part of the name.
        if (digits == 0 || digits > MaxCopyNumberDigits || numberStart < 0 || body[numberStart] != '(') {
            return body;
        }

        return body[..numberStart].TrimEnd();
    }

    private static ReadOnlySpan<char> StripCopyWord(ReadOnlySpan<char> body, string word) {
        if (!body.EndsWith(word.AsSpan(), StringComparison.OrdinalIgnoreCase)) {
            return body;
        }

        var withoutWord = body[..^word.Length].TrimEnd();
        // The word counts only when a dash precedes it, so "MyCopy" stays whole.
        if (withoutWord.IsEmpty || Array.IndexOf(Dashes, withoutWord[^1]) < 0) {
            return body;
        }

        // Removes the dash itself and any space before it.
        return withoutWord[..^1].TrimEnd();
    }
}
