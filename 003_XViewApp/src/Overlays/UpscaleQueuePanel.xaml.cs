/*
 * Shows upscale jobs as rows built in code, with the newest on top. Each row has a file name,
 * status text, a thin progress bar and a small button. Add creates a row keyed by job id and shows
 * the panel, Update changes the text and progress and marks completion, and Remove drops the row
 * and collapses the panel when none remain. On an unfinished row the button raises CancelRequested
 * and leaves removal to the caller, while on a finished row it removes the row directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace XView.App.Overlays;

public sealed partial class UpscaleQueuePanel : UserControl
{
    // 창이 작으면 취소 버튼이 밖으로 밀리므로 패널 최대 높이를 호스트 높이에 묶는다.
    private FrameworkElement? _host;
    /// <summary>
    /// Maps a job id to its row's controls. Update and Remove ignore ids that are not in this map.
    /// </summary>
    private readonly Dictionary<long, RowControls> _rows = new();

    internal event EventHandler<UpscaleCancelRequestedEventArgs>? CancelRequested;

    public UpscaleQueuePanel()
    {
        InitializeComponent();
        // Pairing Loaded with Unloaded keeps the host SizeChanged subscription alive only while
        // the panel is in the tree.
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Only a FrameworkElement parent is tracked, and with any other parent no height limit is
        // applied.
        if (Parent is FrameworkElement host)
        {
            _host = host;
            host.SizeChanged += OnHostSizeChanged;
            // Applies the current host height immediately instead of waiting for the next resize.
            ApplyHostHeight(host.ActualHeight);
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_host is null)
        {
            return;
        }
        _host.SizeChanged -= OnHostSizeChanged;
        _host = null;
    }

    private void OnHostSizeChanged(object sender, SizeChangedEventArgs e)
    {
        ApplyHostHeight(e.NewSize.Height);
    }

    private void ApplyHostHeight(double hostHeight)
    {
        // UpscaleQueueLayout derives the limit from the host height and this panel's top margin.
        Panel.MaxHeight = UpscaleQueueLayout.MaxPanelHeight(hostHeight, Margin.Top);
    }

    internal void Add(long id, string path, string model)
    {
        // Only the file name is shown, trimmed with an ellipsis, so the Auto-width cancel column
        // keeps its room.
        var name = new TextBlock
        {
            Text = Path.GetFileName(path),
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = new SolidColorBrush(Color.FromArgb(0xFF, 0xF0, 0xF0, 0xF4))
        };
        var state = new TextBlock
        {
            Text = "대기 · " + model,
            FontSize = 12,
            Opacity = 0.72,
            // 긴 상태 문구는 줄바꿈한다.
            TextWrapping = TextWrapping.Wrap
        };
        // The 0 to 100 range matches the percent that Update clamps.
        var progress = new ProgressBar
        {
            Minimum = 0,
            Maximum = 100,
            Height = 3,
            Value = 0
        };
        // Tag carries the job id, which OnCancelClick reads back to find the row.
        var cancel = new Button
        {
            Content = new FontIcon
            {
                Glyph = "\uE711", // 닫기 X
                FontSize = 10,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            },
            Width = 24,
            Height = 24,
            Padding = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Tag = id
        };
        ToolTipService.SetToolTip(cancel, "이 업스케일 작업 취소");
        cancel.Click += OnCancelClick;

        var head = new Grid { ColumnSpacing = 6 };
        // The star column takes the leftover width for the name, and the Auto column keeps the
        // button at its own size on the right.
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(cancel, 1);
        head.Children.Add(name);
        head.Children.Add(cancel);

        var container = new StackPanel { Spacing = 3 };
        container.Children.Add(head);
        container.Children.Add(state);
        container.Children.Add(progress);

        // Inserting at index 0 puts the newest job at the top.
        Rows.Children.Insert(0, container);
        // The row starts unfinished, so its button requests cancellation.
        _rows[id] = new RowControls(state, progress, cancel, container, false);
        Visibility = Visibility.Visible;
    }

    internal void Update(long id, string state, double percent, bool finished = false)
    {
        if (!_rows.TryGetValue(id, out var row))
        {
            return;
        }
        row.State.Text = state;
        // An unfinished row with a percent of 0 or less shows the indeterminate animation. For
        // example, 0 shows indeterminate, 35 shows 35, and 140 is clamped to 100.
        row.Progress.IsIndeterminate = !finished && percent <= 0d;
        row.Progress.Value = Math.Clamp(percent, 0d, 100d);
        if (finished)
        {
            row.Progress.IsIndeterminate = false;
            // Re-enabled because a cancel click may have disabled it, and from now on it acts as a
            // remove button.
            row.Cancel.IsEnabled = true;
            ToolTipService.SetToolTip(row.Cancel, "이 항목을 목록에서 제거");
            // 완료한 행은 사용자가 제거할 때까지 목록에 남겨 둔다.
            _rows[id] = row with { Finished = true };
        }
    }

    internal void Remove(long id)
    {
        // An unknown id returns without touching the UI.
        if (!_rows.Remove(id, out var row))
        {
            return;
        }
        // Unhooking the handler means the discarded button no longer references this panel.
        row.Cancel.Click -= OnCancelClick;
        Rows.Children.Remove(row.Container);
        if (_rows.Count == 0)
        {
            Visibility = Visibility.Collapsed;
        }
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        // Matches only when Tag holds a boxed long, which is the type Add stores.
        if (sender is not Button { Tag: long id })
        {
            return;
        }

        // 완료한 행의 버튼은 '목록에서 제거'다.
        if (_rows.TryGetValue(id, out var row) && row.Finished)
        {
            // A finished row is removed locally and no cancel event is raised.
            Remove(id);
            return;
        }

        ((Button)sender).IsEnabled = false;
        // The button is disabled first so repeated clicks send only one request, and the row stays
        // until the caller updates or removes it.
        CancelRequested?.Invoke(this, new UpscaleCancelRequestedEventArgs(id));
    }

    /// <summary>
    /// A record so that Update can store a copy with only Finished changed.
    /// </summary>
    private sealed record RowControls(
        TextBlock State,
        ProgressBar Progress,
        Button Cancel,
        FrameworkElement Container,
        bool Finished);
}
