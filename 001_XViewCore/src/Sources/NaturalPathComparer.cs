using System.Runtime.CompilerServices;

namespace XView.Core.Sources;

/// <summary>
/// 경로의 숫자 구간을 크기로 비교하는 자연 정렬.
/// </summary>
public sealed class NaturalPathComparer : IComparer<string>
{
    /// <summary>
    /// 호출부가 인스턴스를 만들지 않도록 공유 인스턴스를 둔다.
    /// </summary>
    public static NaturalPathComparer Instance { get; } = new();

    private NaturalPathComparer()
    {
    }

    public int Compare(string? x, string? y)
    {
        // Nulls sort first; ReferenceEquals also makes two nulls compare equal.
        if (ReferenceEquals(x, y))
        {
            return 0;
        }

        if (x is null)
        {
            return -1;
        }

        if (y is null)
        {
            return 1;
        }

        var result = ComparePath(x.AsSpan(), y.AsSpan());
        // An ordinal fallback keeps the order total, so names that compare equal naturally, such
        // as "A.png" and "a.png", still sort deterministically.
        return result != 0 ? result : string.CompareOrdinal(x, y);
    }

    private static int ComparePath(ReadOnlySpan<char> left, ReadOnlySpan<char> right)
    {
        while (true)
        {
            var leftSep = left.IndexOf('/');
            var rightSep = right.IndexOf('/');

            var leftSegment = leftSep < 0 ? left : left[..leftSep];
            var rightSegment = rightSep < 0 ? right : right[..rightSep];

            var compared = CompareSegment(leftSegment, rightSegment);
            if (compared != 0)
            {
                return compared;
            }

            // 세그먼트가 같으면 더 이어지지 않는 쪽을 하위 폴더보다 앞에 둔다.
            if (leftSep < 0 || rightSep < 0)
            {
                // A segment that ends the path sorts before a longer one with the same segment:
                // "a/x.png" vs "a/b/x.png" compares "x.png" vs "b" first, but "a" vs "a/b" puts
                // "a" first.
                return leftSep == rightSep ? 0 : (leftSep < 0 ? -1 : 1);
            }

            left = left[(leftSep + 1)..];
            right = right[(rightSep + 1)..];
        }
    }

    private static int CompareSegment(ReadOnlySpan<char> left, ReadOnlySpan<char> right)
    {
        var i = 0;
        var j = 0;
        // This records only the first zero-padding difference and is applied after the whole
        // segment is equal, e.g. "1_02" vs "01_2" gives -1.
        var zeroPadTieBreak = 0;

        while (i < left.Length && j < right.Length)
        {
            // Only ASCII digits start a numeric run; other Unicode digits are compared as letters.
            var leftIsDigit = char.IsAsciiDigit(left[i]);
            var rightIsDigit = char.IsAsciiDigit(right[j]);

            if (leftIsDigit && rightIsDigit)
            {
                var leftEnd = SkipDigits(left, i);
                var rightEnd = SkipDigits(right, j);
                var compared = CompareNumber(left[i..leftEnd], right[j..rightEnd], ref zeroPadTieBreak);
                if (compared != 0)
                {
                    return compared;
                }

                i = leftEnd;
                j = rightEnd;
                continue;
            }

            // 대소문자를 가리지 않고 한 글자씩 비교한다.
            var a = char.ToUpperInvariant(left[i]);
            var b = char.ToUpperInvariant(right[j]);
            if (a != b)
            {
                return a < b ? -1 : 1;
            }

            i++;
            j++;
        }

        // 같은 접두에서는 긴 쪽이 뒤로 간다.
        if (i < left.Length)
        {
            return 1;
        }

        if (j < right.Length)
        {
            return -1;
        }

        // 자연 정렬로 같으면 앞자리 0이 적은 쪽을 앞에 둔다.
        return zeroPadTieBreak;
    }

    private static int SkipDigits(ReadOnlySpan<char> text, int start)
    {
        var index = start;
        while (index < text.Length && char.IsAsciiDigit(text[index]))
        {
            index++;
        }

        return index;
    }

    private static int CompareNumber(ReadOnlySpan<char> left, ReadOnlySpan<char> right, ref int zeroPadTieBreak)
    {
        // Example: "007" vs "7" gives values "7" and "7", which are equal, with zeros 2 vs 0, so
        // "7" sorts first.
        var leftZeros = CountLeadingZeros(left);
        var rightZeros = CountLeadingZeros(right);
        var leftValue = left[leftZeros..];
        var rightValue = right[rightZeros..];

        // 수치는 0 제거 뒤의 자릿수가 길면 크다. 정수로 바꾸지 않으니 숫자 길이 상한이 없다.
        if (leftValue.Length != rightValue.Length)
        {
            return leftValue.Length < rightValue.Length ? -1 : 1;
        }

        // The values are equal in length and free of padding, so comparing digits ordinally gives
        // numeric order.
        var compared = leftValue.SequenceCompareTo(rightValue);
        if (compared != 0)
        {
            return compared < 0 ? -1 : 1;
        }

        // 같은 수면 처음 갈린 구간에서 앞자리 0이 적은 쪽을 앞에 둔다.
        if (zeroPadTieBreak == 0 && leftZeros != rightZeros)
        {
            zeroPadTieBreak = leftZeros < rightZeros ? -1 : 1;
        }

        return 0;
    }

    /// <summary>
    /// `007` 의 앞 두 글자. 적어도 한 글자는 남겨 빈 수치가 되지 않게 한다.
    /// </summary>
    private static int CountLeadingZeros(ReadOnlySpan<char> digits)
    {
        var zeros = 0;
        while (zeros < digits.Length - 1 && digits[zeros] == '0')
        {
            zeros++;
        }

        return zeros;
    }
}
