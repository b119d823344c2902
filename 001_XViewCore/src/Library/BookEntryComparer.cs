using XView.Core.Sources;

namespace XView.Core.Library;

/// <summary>
/// 책 배열 비교자.<para>
/// 파일 시스템과 시계를 보지 않는 순수 비교기다. 주 기준이 같으면 마지막으로 이름을
/// 비교해 결정적인 차례를 준다.</para>
/// </summary>
public sealed class BookEntryComparer : IComparer<BookEntry>
{
    /// <summary>이름 오름차순 기본 비교자.</summary>
    public static BookEntryComparer NameAscending { get; } = new(BookListSortKey.Name, descending: false);

    private readonly BookListSortKey _key;
    private readonly bool _descending;

    public BookEntryComparer(BookListSortKey key, bool descending)
    {
        _key = key;
        _descending = descending;
    }

    public int Compare(BookEntry? x, BookEntry? y)
    {
        // Nulls sort first. Two nulls, or the same instance, compare equal.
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
        int primary = ComparePrimary(x, y);
        if (primary != 0)
        {
            // Only the primary key is negated. For the Name key, primary and tie-break are the
            // same comparison, so descending fully reverses the list.
            return _descending ? -primary : primary;
        }
        // 마지막 줄은 오름차순 이름 비교다. 뒤집기는 위쪽의 부호 반전이 전부이니
        // 주 기준이 같은 쌍은 두 방향에서 같은 차례로 남는다.
        return NaturalPathComparer.Instance.Compare(x.Name, y.Name);
    }

    /// <summary>주 비교. 같으면 0을 주고 방향은 부호에서만 적용된다.</summary>
    private int ComparePrimary(BookEntry x, BookEntry y)
    {
        // Manual and any other key fall through to the name comparison. Under Manual the base
        // order is therefore by name, in the chosen direction.
        return _key switch
        {
            // 갱신 시점 오름차순.
            BookListSortKey.Date => DateTime.Compare(x.LastWriteUtc, y.LastWriteUtc),
            // 크기 오름차순.
            BookListSortKey.Size => x.SizeBytes.CompareTo(y.SizeBytes),
            _ => NaturalPathComparer.Instance.Compare(x.Name, y.Name),
        };
    }
}
