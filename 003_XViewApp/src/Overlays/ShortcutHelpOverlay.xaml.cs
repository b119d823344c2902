using System;
using System.Collections.Generic;
using XView.App.Diagnostics;
using XView.App.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.System;

namespace XView.App.Overlays;

// Modal shortcut reference: toggle, SizeChanged-driven column layout,
// and a Closed event raised when the overlay is dismissed.
public sealed partial class ShortcutHelpOverlay : UserControl
{
    // A card of N columns is (N*ColumnPitch + CardPadding) wide;
    // ReflowColumns picks the most columns the width holds, capped at
    // MaxColumns.
    private const double ColumnPitch = 308;
    /// <summary>
    /// 308 matches the template's 300-wide column plus its 8 right margin, and 100 is the card's
    /// 50+50 horizontal padding. A width of 1000 gives floor(900/308) = 2 columns.
    /// </summary>
    private const double CardPadding = 100;
    private const int MaxColumns = 3;

    private int _columns;
    private IReadOnlyList<ShortcutSection> _sections = Array.Empty<ShortcutSection>();

    public ShortcutHelpOverlay()
    {
        InitializeComponent();
        SizeChanged += OnSizeChanged;
        BuildStampText.Text = BuildStamp.Line;
    }

    public event EventHandler? Closed;

    public bool IsOpen => Visibility == Visibility.Visible;

    public void Open(WheelTarget target)
    {
        if (IsOpen)
        {
            return;
        }

        _sections = ShortcutSheet.Sections(target);
        // Reset so the reflow below always rebuilds, even when the count matches the last
        // target's, because the sections have changed.
        _columns = 0;
        Visibility = Visibility.Visible;
        // ActualWidth may still be zero or stale here; the clamp then yields 1 column, and
        // SizeChanged corrects it later.
        ReflowColumns(ActualWidth);
        // Focus inside the overlay so key events route through the scrim's handlers.
        CloseButton.Focus(FocusState.Programmatic);
    }

    public void Close()
    {
        if (!IsOpen)
        {
            return;
        }

        Visibility = Visibility.Collapsed;
        // Raised only on a real open-to-closed transition, so a repeated Close never fires it
        // twice.
        Closed?.Invoke(this, EventArgs.Empty);
    }

    public void Toggle(WheelTarget target)
    {
        if (IsOpen)
        {
            Close();
            return;
        }

        Open(target);
    }

    // SizeChanged rebuilds the columns only when the column count
    // actually changes.
    private void OnSizeChanged(object? sender, SizeChangedEventArgs e)
        => ReflowColumns(e.NewSize.Width);

    private void ReflowColumns(double width)
    {
        // Size changes before the first Open have nothing to lay out.
        if (_sections.Count == 0)
        {
            return;
        }

        var columns = (int)Math.Floor((width - CardPadding) / ColumnPitch);
        columns = Math.Clamp(columns, 1, MaxColumns);

        if (columns == _columns)
        {
            return;
        }

        _columns = columns;
        ColumnsView.ItemsSource = ShortcutColumnBalancer.Balance(_sections, columns);
    }

    private void OnPreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // PreviewKeyDown tunnels, so this runs before OnKeyDown swallows the key. Shift must be
        // the only modifier held.
        if (e.Key == VirtualKey.F1 && ModifierState.Current() == KeyModifiers.Shift)
        {
            e.Handled = true;
            Close();
        }
    }

    private void OnKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Swallow everything else while open — nothing reaching the page
        // can fire an accelerator through the scrim.
        e.Handled = true;
    }

    private void OnScrimPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        e.Handled = true;
        Close();
    }

    /// <summary>
    /// Stops presses on the card from bubbling to the scrim and closing the overlay.
    /// </summary>
    private void OnCardPointerPressed(object sender, PointerRoutedEventArgs e)
        => e.Handled = true;

    private void OnCloseClick(object sender, RoutedEventArgs e)
        => Close();
}
