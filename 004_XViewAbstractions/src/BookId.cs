using System.Diagnostics;

namespace XView.Abstractions;

/// <summary>전경에 매기는 그릇 없는 번호이며 0은 계약의 없음을 뜻한다.</summary>
[DebuggerDisplay("{ToString(),nq}")]
public readonly record struct BookId(ulong Value)
{
    /// <summary>하나의 전경도 대표하지 않는 없음 값이다.</summary>
    public static BookId None => default;

    /// <summary>없음이 아닌 번호임을 판정한다.</summary>
    public bool IsValid => Value is not 0;

    /// <summary>
    /// Prints as "book:" plus the number, so the none value shows as "book:0".
    /// </summary>
    public override string ToString() => $"book:{Value}";
}
