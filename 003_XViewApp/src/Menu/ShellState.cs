/*
 * Holds the main window's bindable state. Each setter uses SetProperty, which raises a change only
 * when the value actually differs, so recent books must be assigned as a new list to refresh
 * bindings.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using XView.App.Settings;

namespace XView.App.Menu;

/// <summary>
/// 최상위 창의 XAML 바인딩 상태. 값이 바뀌면 속성 변경을 알린다.
/// </summary>
public sealed class ShellState : ObservableObject
{
    /// <summary>
    /// Starts as an empty list rather than null, and both bars start visible.
    /// </summary>
    private IReadOnlyList<RecentBook> _recentBooks = Array.Empty<RecentBook>();
    private bool _isToolBarVisible = true;
    private bool _isStatusBarVisible = true;

    public IReadOnlyList<RecentBook> RecentBooks
    {
        get => _recentBooks;
        set => SetProperty(ref _recentBooks, value);
    }

    public bool IsToolBarVisible
    {
        get => _isToolBarVisible;
        set => SetProperty(ref _isToolBarVisible, value);
    }

    public bool IsStatusBarVisible
    {
        get => _isStatusBarVisible;
        set => SetProperty(ref _isStatusBarVisible, value);
    }
}
