/*
 * Rebuilds the recent-files submenu on every Fill call. It first unhooks the caller's handlers
 * from the old items, clears them, and then adds up to nine numbered entries followed by a
 * separator and a clear command. If there are no books, it adds a single disabled notice instead.
 * Every entry shares the same onOpen handler and carries its full path in Tag and the tooltip,
 * while its label shows only the file name.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using System.Globalization;
using XView.App.Settings;

namespace XView.App.Menu;

/// <summary>
/// 최근 파일 하위 메뉴의 항목 구성을 담당한다. 빈 목록은 비활성 안내 항목으로 보여
/// 스크린리더로도 들을 수 있게 한다. 각 항목 앞에는 번호를 붙이며, 같은 번호가 액세스 키이기도 하다.
/// </summary>
internal static class RecentFilesMenu
{
    // 번호 액세스 키(1~9)에 맞춰 최대 9개까지 표시한다.
    private const int MaxItems = 9;

    public static void Fill(
        MenuFlyoutSubItem host, IReadOnlyList<RecentBook> books,
        RoutedEventHandler onOpen, RoutedEventHandler onClear)
    {
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(onOpen);
        ArgumentNullException.ThrowIfNull(onClear);

        // Detach has to run before Clear, while the old items can still be reached, so the
        // handlers attached by the previous Fill are removed from them.
        Detach(host, onOpen, onClear);
        host.Items.Clear();

        // A null list counts as empty. For example, 12 books yield 9 entries, while 0 books or
        // null yield only the notice.
        int count = books is null ? 0 : Math.Min(books.Count, MaxItems);
        if (count == 0)
        {
            host.Items.Add(CreateEmptyNotice());
            return;
        }

        for (int index = 0; index < count; index++)
        {
            // The index is zero-based, and CreateEntry turns it into the label number, so index 0
            // becomes "1".
            host.Items.Add(CreateEntry(books[index].Path, index, onOpen));
        }
        host.Items.Add(new MenuFlyoutSeparator());
        host.Items.Add(CreateClearEntry(onClear));
    }

    private static MenuFlyoutItem CreateEntry(string path, int index, RoutedEventHandler onOpen)
    {
        // The invariant culture keeps the digit plain, so the label prefix and the access key are
        // the same string.
        string number = (index + 1).ToString(CultureInfo.InvariantCulture);
        string name = DisplayName(path);

        // Two spaces separate the number from the name. For example, a path C:\books\a.zip at
        // index 2 gives the text "3  a.zip" and access key "3".
        var entry = new MenuFlyoutItem { Text = $"{number}  {name}", Tag = path, AccessKey = number };
        ToolTipService.SetToolTip(entry, path);
        AutomationProperties.SetName(entry, $"최근 파일 {number}, {name}");
        entry.Click += onOpen;
        return entry;
    }

    private static MenuFlyoutItem CreateClearEntry(RoutedEventHandler onClear)
    {
        var entry = new MenuFlyoutItem { Text = "목록 지우기", AccessKey = "C" };
        AutomationProperties.SetName(entry, "최근 파일 목록 지우기");
        entry.Click += onClear;
        return entry;
    }

    private static MenuFlyoutItem CreateEmptyNotice()
    {
        var entry = new MenuFlyoutItem { Text = "최근에 연 파일 없음" };
        // Disabled so it cannot be invoked, while its Name still lets a screen reader announce it.
        entry.IsEnabled = false;
        AutomationProperties.SetName(entry, "최근에 연 파일 없음");
        return entry;
    }

    private static void Detach(MenuFlyoutSubItem host, RoutedEventHandler onOpen, RoutedEventHandler onClear)
    {
        // Items that are not MenuFlyoutItem, such as the separator, are skipped. Each remaining
        // item gets both removals, because removing a handler that was never attached changes
        // nothing.
        for (int index = 0; index < host.Items.Count; index++)
        {
            if (host.Items[index] is MenuFlyoutItem entry)
            {
                entry.Click -= onOpen;
                entry.Click -= onClear;
            }
        }
    }

    private static string DisplayName(string path)
    {
        // Trailing separators are stripped so a folder path such as D:\comics\ yields "comics". If
        // nothing is left, for example for "/", the full path is shown instead.
        string trimmed = path.TrimEnd('\\', '/');
        string name = Path.GetFileName(trimmed);
        return name.Length > 0 ? name : path;
    }
}
