namespace XView.Core.Library;

/// <summary>
/// 책 배열기 — 받은 항목 위에 배치를 입혀 이름 줄을 뽑는다.<para>
/// 파일 시스템도 시계도 건드리지 않는다.</para></summary>
public static class BookListArranger
{
    /// <summary>
    /// 폴더와 감춘 이름을 빼고, 배치의 기준·방향으로 정렬한 이름 줄을 낸다. 기준이 직접
    /// 순서면 직접 순서에 든 이름을 그 순서대로 먼저 내고, 나머지는 정렬된 차례로 끝에 붙인다.
    /// 직접 순서에 있으나 받은 줄에 없는 이름은 건너뛴다.
    /// </summary>
    public static string[] Arrange(IReadOnlyList<BookEntry> entries, BookListArrangement arrangement)
    {
        ArgumentNullException.ThrowIfNull(entries);
        ArgumentNullException.ThrowIfNull(arrangement);

        var survivors = new List<BookEntry>(entries.Count);
        for (int i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];
            // Hidden names are matched without regard to case, and directories never reach the
            // list.
            if (!entry.IsDirectory && !arrangement.Hidden.Contains(entry.Name))
            {
                survivors.Add(entry);
            }
        }

        // 받은 순서를 믿지 않고 다시 정렬한다. 비교자의 마지막 이름 비교가 차례를 결정하니
        // 안정 정렬이 필요 없다.
        survivors.Sort(new BookEntryComparer(arrangement.Sort, arrangement.Descending));

        var plain = new string[survivors.Count];
        for (int i = 0; i < survivors.Count; i++)
        {
            plain[i] = survivors[i].Name;
        }

        return arrangement.Sort == BookListSortKey.Manual
            ? ApplyManualOrder(plain, arrangement.ManualOrder)
            : plain;
    }

    /// <summary>
    /// 직접 순서에 든 이름을 그 순서대로 먼저 내고, 직접 순서에 없는 이름은
    /// 받은 차례를 지켜 끝에 덧붙인다.
    /// </summary>
    private static string[] ApplyManualOrder(string[] names, IReadOnlyList<string> manualOrder)
    {
        if (manualOrder.Count == 0 || names.Length == 0)
        {
            return names;
        }

        // The key and value are both the received spelling. A manual entry that differs only in
        // case still emits the name as it is in the list.
        var remaining = new Dictionary<string, string>(names.Length, StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < names.Length; i++)
        {
            remaining[names[i]] = names[i];
        }

        var arranged = new List<string>(names.Length);
        for (int i = 0; i < manualOrder.Count; i++)
        {
            // Remove makes each name emit at most once, even if the manual order lists it twice.
            if (remaining.Remove(manualOrder[i], out string? name))
            {
                arranged.Add(name);
            }
        }
        // This keeps the sorted order for the leftovers.
        for (int i = 0; i < names.Length; i++)
        {
            if (remaining.ContainsKey(names[i]))
            {
                arranged.Add(names[i]);
            }
        }
        return arranged.ToArray();
    }
}
