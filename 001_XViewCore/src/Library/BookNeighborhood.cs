using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using XView.Core.Sources;

namespace XView.Core.Library;

/// <summary>
/// 책 이웃 — 책 하나를 가운데 두고 같은 폴더의 앞뒤 출처 이름 차례.<para>
/// 이전·다음 책으로 넘어갈 대상을 고를 때 본다.</para>
/// </summary>
public sealed class BookNeighborhood
{
    /// <summary>
    /// 받은 항목과 지금 차례의 이름 줄을 함께 보관한다. 배치를 바꿀 때 받은 항목에서
    /// 다시 세운다.
    /// </summary>
    private readonly BookEntry[] _entries;
    private readonly string[] _names;
    private readonly ReadOnlyCollection<string> _view;
    private readonly int _anchor;

    /// <summary>아직 아무 폴더도 읽지 않은 빈 이웃. 어떤 경로도 덮지 않고 앞뒤도 없다.</summary>
    public static BookNeighborhood Empty { get; } = new(string.Empty, [], string.Empty);

    /// <summary>
    /// 선택된 경로들로 이웃을 만든다. 첫 경로와 같은 폴더에 있는 책·그림 이름만
    /// 받은 차례대로 한 번씩 담고, 첫 이름을 현재로 둔다. 담을 것이 없으면 null이다.
    /// </summary>
    public static BookNeighborhood FromSelectedPaths(IReadOnlyList<string> paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        // The first path fixes the folder and the initial current book. A relative first path
        // gives no neighborhood.
        if (paths.Count == 0 || !Path.IsPathFullyQualified(paths[0]))
        {
            return null;
        }
        string directory = Path.GetDirectoryName(paths[0]);
        if (string.IsNullOrEmpty(directory))
        {
            return null;
        }
        var entries = new List<BookEntry>(paths.Count);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < paths.Count; i++)
        {
            string candidate = paths[i];
            string folder = Path.GetDirectoryName(candidate);
            string name = Path.GetFileName(candidate);
            // "같은 폴더"는 대소문자를 가리지 않는 비교다.
            // 상대 경로와 폴더를 얻지 못한 경로는 건너뛴다.
            if (Path.IsPathFullyQualified(candidate) && !string.IsNullOrEmpty(folder)
                && string.Equals(directory, folder, StringComparison.OrdinalIgnoreCase)
                && (BookPathClassifier.IsArchiveName(name) || ImageEntryClassifier.IsImageName(name))
                && seen.Add(name))
            {
                entries.Add(BookEntry.File(name));
            }
        }
        if (entries.Count == 0)
        {
            return null;
        }
        var selected = entries.ToArray();
        string[] names = NamesOf(selected);
        // The list keeps the selection order, not a sorted order, until an arrangement is applied.
        return new BookNeighborhood(directory, selected, names, names[0], 0);
    }

    internal BookNeighborhood(string directoryPath, BookEntry[] sortedEntries, string currentName, int omittedCount = 0)
        : this(directoryPath, sortedEntries, NamesOf(sortedEntries), currentName, omittedCount)
    {
    }

    private BookNeighborhood(string directoryPath, BookEntry[] entries, string[] names, string currentName, int omittedCount)
    {
        DirectoryPath = directoryPath;
        CurrentName = currentName;
        OmittedCount = omittedCount;
        _entries = entries;
        _names = names;
        _view = new ReadOnlyCollection<string>(names);
        // When the current name is absent, the anchor is its natural-order insertion point.
        // Navigation then steps around that point.
        CurrentIndex = Locate(names, currentName, out _anchor);
    }

    /// <summary>
    /// 현재 이름이 줄에 없을 때 넘김 기준 자리를 <paramref name="missingAnchor"/>로 받는다
    /// (줄 길이 안으로 자른다). 현재 이름이 있으면 그 자리를 쓴다.
    /// </summary>
    private BookNeighborhood(string directoryPath, BookEntry[] entries, string[] names, string currentName, int omittedCount, int missingAnchor)
    {
        DirectoryPath = directoryPath;
        CurrentName = currentName;
        OmittedCount = omittedCount;
        _entries = entries;
        _names = names;
        _view = new ReadOnlyCollection<string>(names);
        CurrentIndex = Locate(names, currentName, out int located);
        // The clamp keeps the anchor within 0..Count. Example: a removed last item at index 4 in a
        // list that is now 4 long gives anchor 4, so there is no next but a previous exists.
        _anchor = CurrentIndex >= 0 ? located : Math.Clamp(missingAnchor, 0, names.Length);
    }

    private BookNeighborhood(BookNeighborhood source, string currentName)
    {
        DirectoryPath = source.DirectoryPath;
        CurrentName = currentName;
        _entries = source._entries;
        _names = source._names;
        // Entries, names and view are shared, not copied. This is only valid because none of them
        // is ever mutated.
        _view = source._view; // 이동은 같은 줄을 그대로 쓴다.
        OmittedCount = source.OmittedCount;
        CurrentIndex = Locate(_names, currentName, out _anchor);
    }

    public string DirectoryPath { get; }

    public string CurrentName { get; }

    /// <summary>줄 안 현재 자리. 없으면 음수다.</summary>
    public int CurrentIndex { get; }

    public bool IsCurrentPresent => CurrentIndex >= 0;

    public int Count => _names.Length;

    /// <summary>줄에서 빠진 항목 수.</summary>
    public int OmittedCount { get; }

    /// <summary>지금 차례의 이름 줄.</summary>
    public IReadOnlyList<string> Names => _view;

    /// <summary>받은 출처 항목(이름·폴더 여부·시간·크기).</summary>
    public IReadOnlyList<BookEntry> Entries => _entries;

    public bool HasNext => NextIndex() >= 0;

    public bool HasPrevious => PreviousIndex() >= 0;

    public string NameAt(int index)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, _names.Length);
        return _names[index];
    }

    public string PathAt(int index) => Path.Combine(DirectoryPath, NameAt(index));

    public bool TryGetNext([NotNullWhen(true)] out string path) => TryGetAt(NextIndex(), out path);

    public bool TryGetPrevious([NotNullWhen(true)] out string path) => TryGetAt(PreviousIndex(), out path);

    /// <summary>현재 가리키는 출처만 바꾼 새 스냅숏 — 줄은 그대로다.</summary>
    public BookNeighborhood WithCurrent(string bookPath)
    {
        ArgumentException.ThrowIfNullOrEmpty(bookPath);
        // Paths from another folder throw, so the cache checks Covers before calling this.
        if (!Covers(bookPath))
        {
            throw new ArgumentException("이 스냅숏의 폴더에 속한 경로가 아니다", nameof(bookPath));
        }
        string name = NameOf(bookPath);
        // A case-only difference keeps the same instance and the stored spelling of CurrentName.
        return string.Equals(name, CurrentName, StringComparison.OrdinalIgnoreCase)
            ? this
            : new BookNeighborhood(this, name);
    }

    /// <summary>받은 항목에 배치를 입힌 새 스냅숏이다.<para>
    /// 새 줄에서 현재 이름이 빠지면 이름 순서로 들어갈 자리를 넘김 기준으로 쓴다.</para></summary>
    public BookNeighborhood WithArrangement(BookListArrangement arrangement)
        => new(DirectoryPath, _entries, BookListArranger.Arrange(_entries, arrangement), CurrentName, OmittedCount);

    public BookNeighborhood WithNameFilter(string expression)
        => new(DirectoryPath, _entries, BookNameFilter.Apply(_names, expression), CurrentName, OmittedCount);

    /// <summary>
    /// 이름 하나를 뺀 새 스냅숏이다. 받은 항목에 그 이름이 없으면 같은 스냅숏을 준다.
    /// 뺀 이름이 줄에 있었으면 그 자리를, 없었으면 지금 기준 자리를 넘김 기준으로 쓴다.
    /// </summary>
    public BookNeighborhood WithoutEntry(string name)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        // Entries are checked first. A name hidden or filtered from the list, but still received,
        // is still removed from the entries.
        BookEntry[] sliced = RemoveEntry(_entries, name);
        if (sliced is null)
        {
            return this;
        }
        string[] names = RemoveName(_names, name, out int removed);
        // Removing the current book leaves the anchor at its old slot. Next then lands on the
        // entry that followed it.
        int missingAnchor = removed >= 0 ? removed : _anchor;
        return new BookNeighborhood(DirectoryPath, sliced, names, CurrentName, OmittedCount, missingAnchor);
    }

    public bool Covers(string bookPath)
    {
        if (string.IsNullOrEmpty(bookPath))
        {
            return false;
        }
        // The trailing separator is trimmed first, so a directory path with a trailing slash still
        // yields its parent.
        string parent = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(bookPath));
        return !string.IsNullOrEmpty(parent)
            && string.Equals(
                Path.TrimEndingDirectorySeparator(parent),
                Path.TrimEndingDirectorySeparator(DirectoryPath),
                StringComparison.OrdinalIgnoreCase);
    }

    private static string[] NamesOf(BookEntry[] entries)
    {
        var names = new string[entries.Length];
        for (int i = 0; i < entries.Length; i++)
        {
            names[i] = entries[i].Name;
        }
        return names;
    }

    private static BookEntry[] RemoveEntry(BookEntry[] entries, string name)
    {
        int at = -1;
        for (int i = 0; i < entries.Length; i++)
        {
            // Only the first case-insensitive match is removed. The constructors keep names
            // unique, so this is enough.
            if (string.Equals(entries[i].Name, name, StringComparison.OrdinalIgnoreCase))
            {
                at = i;
                break;
            }
        }
        if (at < 0)
        {
            return null; // 받은 항목에 이름이 없으면 뺄 것이 없다.
        }
        var removed = new BookEntry[entries.Length - 1];
        entries.AsSpan(0, at).CopyTo(removed);
        entries.AsSpan(at + 1).CopyTo(removed.AsSpan(at));
        return removed;
    }

    private static string[] RemoveName(string[] names, string name, out int removedIndex)
    {
        for (int i = 0; i < names.Length; i++)
        {
            if (string.Equals(names[i], name, StringComparison.OrdinalIgnoreCase))
            {
                var removed = new string[names.Length - 1];
                names.AsSpan(0, i).CopyTo(removed);
                names.AsSpan(i + 1).CopyTo(removed.AsSpan(i));
                removedIndex = i;
                return removed;
            }
        }
        removedIndex = -1;
        return names;
    }

    internal static string NameOf(string bookPath)
        => Path.GetFileName(Path.TrimEndingDirectorySeparator(bookPath));

    /// <summary>이름을 찾으면 그 자리, 없으면 -1을 내고 이름 순서로 들어갈 자리를 <paramref name="anchor"/>로 낸다.</summary>
    private static int Locate(string[] names, string currentName, out int anchor)
    {
        for (int i = 0; i < names.Length; i++)
        {
            if (string.Equals(names[i], currentName, StringComparison.OrdinalIgnoreCase))
            {
                anchor = i;
                return i;
            }
        }
        // This second pass finds the first name that sorts after the current one. The anchor uses
        // natural name order even when the list is arranged by date, size or manual order.
        for (int i = 0; i < names.Length; i++)
        {
            if (NaturalPathComparer.Instance.Compare(names[i], currentName) > 0)
            {
                anchor = i;
                return -1;
            }
        }
        anchor = names.Length;
        return -1;
    }

    private int NextIndex()
    {
        // When the current name is absent, the anchor itself is the next slot, since the current
        // book takes no place in the list.
        int index = CurrentIndex >= 0 ? CurrentIndex + 1 : _anchor;
        return index < _names.Length ? index : -1;
    }

    private int PreviousIndex()
    {
        // When the current name is absent, the previous entry is the one just before the anchor.
        int index = (CurrentIndex >= 0 ? CurrentIndex : _anchor) - 1;
        return index >= 0 ? index : -1;
    }

    private bool TryGetAt(int index, [NotNullWhen(true)] out string path)
    {
        if (index < 0)
        {
            path = null;
            return false;
        }
        path = Path.Combine(DirectoryPath, _names[index]);
        return true;
    }
}
