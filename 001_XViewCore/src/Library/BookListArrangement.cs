using System.Collections.Frozen;

namespace XView.Core.Library;

/// <summary>
/// 책 배열 설정 — 사용자가 고른 배치(정렬·가림·직접 옮기기). 파일 시스템과 시계를 두고 있지 않다.<para>
/// 바꾸는 메서드는 새 인스턴스를 돌려주고, 바뀔 것이 없으면 같은 인스턴스를 돌려준다.
/// 실제 줄 세우기는 <see cref="BookListArranger"/>가 한다.</para></summary>
public sealed class BookListArrangement
{
    /// <summary>빈 직접 순서.</summary>
    private static readonly string[] NoOrder = [];

    /// <summary>감춘 이름이 없는 빈 묶음.</summary>
    private static readonly FrozenSet<string> NoNames = Array.Empty<string>().ToFrozenSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>처음 보일 때의 배치 — 이름 오름차순, 가림 없음, 직접 순서 없음.</summary>
    public static BookListArrangement Default { get; } = new(
        BookListSortKey.Name,
        descending: false,
        NoNames,
        NoOrder);

    private BookListArrangement(
        BookListSortKey sort,
        bool descending,
        IReadOnlySet<string> hidden,
        IReadOnlyList<string> manualOrder)
    {
        Sort = sort;
        Descending = descending;
        Hidden = hidden;
        ManualOrder = manualOrder;
    }

    /// <summary>정렬 기준이다.</summary>
    public BookListSortKey Sort { get; }

    /// <summary>방향이다. <c>true</c>는 내림차순이다.</summary>
    public bool Descending { get; }

    /// <summary>감춘 출처의 이름 묶음. 대소문자를 가리지 않는다.</summary>
    public IReadOnlySet<string> Hidden { get; }

    /// <summary>직접 옮긴 순서를 담는다. 옮긴 적이 없으면 비어 있다.</summary>
    public IReadOnlyList<string> ManualOrder { get; }

    /// <summary>정렬 기준·방향만 바꾼다. 가림과 직접 순서는 그대로다.</summary>
    public BookListArrangement WithSort(BookListSortKey key, bool descending)
        => Sort == key && Descending == descending
            ? this
            : new BookListArrangement(key, descending, Hidden, ManualOrder);

    /// <summary>이름을 감춘다. 이미 감춰져 있으면 같은 배치를 준다.</summary>
    public BookListArrangement WithHidden(string name)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        // The lookup ignores case, so "A.zip" and "a.zip" count as one hidden name.
        if (Hidden.Contains(name))
        {
            return this;
        }
        // A fresh set is built and frozen, so an earlier arrangement still sees its own hidden set
        // unchanged.
        var grown = new HashSet<string>(Hidden, StringComparer.OrdinalIgnoreCase) { name };
        return new BookListArrangement(Sort, Descending, grown.ToFrozenSet(StringComparer.OrdinalIgnoreCase), ManualOrder);
    }

    /// <summary>감춘 것을 모두 보인다. 감춘 것이 없으면 같은 배치를 준다.</summary>
    public BookListArrangement WithAllVisible()
        => Hidden.Count == 0 ? this : new BookListArrangement(Sort, Descending, NoNames, ManualOrder);

    /// <summary>직접 옮기기 — 지금 보이는 순서에서 <paramref name="fromIndex"/>의
    /// 출처를 <paramref name="toIndex"/> 자리로 옮긴 배치를 돌려준다. 경계 밖 자리·옮길 것이
    /// 없는 줄·움직임이 없는 옮기기면 같은 배치를 준다.</summary>
    public BookListArrangement WithMoved(IReadOnlyList<string> currentOrder, int fromIndex, int toIndex)
    {
        ArgumentNullException.ThrowIfNull(currentOrder);
        // Out-of-range or no-op moves return this instance. Callers can detect "nothing changed"
        // by a reference check.
        if (currentOrder.Count < 2 || fromIndex == toIndex
            || fromIndex < 0 || fromIndex >= currentOrder.Count
            || toIndex < 0 || toIndex >= currentOrder.Count)
        {
            return this;
        }
        // The whole visible order is stored, not just the moved name. Later additions are then
        // appended by the arranger after these names.
        var order = new List<string>(currentOrder);
        string moved = order[fromIndex];
        order.RemoveAt(fromIndex);
        order.Insert(toIndex, moved);
        // 옮긴 순간 직접 순서가 정렬 기준이 된다.
        return new BookListArrangement(BookListSortKey.Manual, Descending, Hidden, order.ToArray());
    }
}
