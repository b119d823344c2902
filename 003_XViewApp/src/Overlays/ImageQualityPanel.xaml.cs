/*
 * Shows an overlay panel that edits image preferences through an ImageQualityDraft and reports
 * edits to its host. Open and Refresh load preferences into the draft and the filter combo box
 * under the _loading flag, so loading raises no Changed event and commits no selection. After
 * that, each draft property change is forwarded as Changed. Three paths copy a filter choice into
 * the draft: the combo's selection change, its drop-down closing, and a tap on an item. Current
 * applies the draft to the preferences last loaded.
 */
using System;
using System.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using XView.App.Diagnostics;
using XView.App.Settings;
namespace XView.App.Overlays;

public sealed partial class ImageQualityPanel : UserControl
{
    /// <summary>
    /// The draft is created once and reloaded in place by Fill, so the constructor's
    /// PropertyChanged subscription stays attached to it.
    /// </summary>
    private readonly ImageQualityDraft _values = new(new ImagePreferences());
    /// <summary>
    /// True only while Fill runs; handlers check it to ignore events that loading causes.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// The preferences last passed to Fill, which Current uses as the base for the draft.
    /// </summary>
    private ImagePreferences _source = new();
    public ImageQualityPanel()
    {
        InitializeComponent();
        for (int index = 0; index < ImageQualityDraft.FilterLabels.Count; index++)
        {
            // Each item keeps its position in Tag, and the tap handler reads that back as the
            // filter index; for example, the third label gets Tag 2.
            ComboBoxItem item = new()
            {
                Content = ImageQualityDraft.FilterLabels[index],
                IsTabStop = false,
                Tag = index,
            };
            item.Tapped += OnFilterItemTapped;
            FilterComboBox.Items.Add(item);
        }
        DiagnosticLog.Write("filter-items", $"count={FilterComboBox.Items.Count}");
        _values.PropertyChanged += OnValueChanged;
    }

    public event EventHandler? Changed;
    public event EventHandler? DropDownClosed;
    public event EventHandler? SaveToFileRequested;

    public ImageQualityDraft Values => _values;

    public bool IsOpen => Visibility == Visibility.Visible;

    public bool IsFilterDropDownOpen => FilterComboBox.IsDropDownOpen;

    public ImagePreferences Current => _values.ToPreferences(_source);

    public void Open(ImagePreferences image)
    {
        Fill(image);
        Visibility = Visibility.Visible;
    }

    public void ConfigureFileSave(bool canSave, string reason)
    {
        SaveToFileButton.IsEnabled = canSave;
        SaveToFileReason.Text = reason;
    }

    public void Refresh(ImagePreferences image)
    {
        // A hidden panel is not reloaded here; it is filled on the next Open.
        if (!IsOpen)
        {
            return;
        }

        Fill(image);
    }

    private void Fill(ImagePreferences image)
    {
        ArgumentNullException.ThrowIfNull(image);
        _loading = true;
        try
        {
            _source = image;
            _values.Load(image);
            FilterComboBox.SelectedIndex = _values.FilterIndex;
            DiagnosticLog.Write(
                "filter-fill",
                $"level={image.FilterLevel} index={_values.FilterIndex} selected={FilterComboBox.SelectedIndex} items={FilterComboBox.Items.Count}"
            );
        }
        finally
        {
            // Reset in finally, so an exception from Load or the combo box does not leave every
            // later edit suppressed.
            _loading = false;
        }
    }

    public void Close()
    {
        Visibility = Visibility.Collapsed;
    }

    private void OnValueChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_loading)
        {
            return;
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void OnCloseClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        Close();
    }

    private void OnFilterSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        DiagnosticLog.Write(
            "filter-selection-changed",
            $"loading={_loading} selected={FilterComboBox.SelectedIndex} items={FilterComboBox.Items.Count}"
        );
        if (sender == FilterComboBox)
        {
            CommitFilterSelection();
        }
    }

    private void OnFilterItemTapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
    {
        if (sender is not ComboBoxItem { Tag: int tapped } || _loading)
        {
            return;
        }

        int before = _values.FilterIndex;
        // Sets both the combo and the draft directly, so the choice is recorded even if no
        // selection change follows; for example, tapping Tag 2 while the index is 0 logs before=0
        // and after=2.
        FilterComboBox.SelectedIndex = tapped;
        _values.FilterIndex = tapped;
        DiagnosticLog.Write(
            "filter-item-tapped",
            $"before={before} tapped={tapped} selected={FilterComboBox.SelectedIndex} after={_values.FilterIndex}"
        );
        FilterComboBox.IsDropDownOpen = false;
        e.Handled = true;
    }

    private void OnFilterDropDownOpened(object? sender, object? e)
    {
        DiagnosticLog.Write("filter-open", $"selected={FilterComboBox.SelectedIndex} items={FilterComboBox.Items.Count}");
    }

    private void OnComboDropDownClosed(object? sender, object? e)
    {
        if (sender == FilterComboBox)
        {
            DiagnosticLog.Write("filter-close", $"loading={_loading} selected={FilterComboBox.SelectedIndex} items={FilterComboBox.Items.Count}");
        }
        if (sender == FilterComboBox)
        {
            // Commits before raising DropDownClosed, so listeners see the draft already holding
            // the chosen filter.
            CommitFilterSelection();
        }

        DropDownClosed?.Invoke(this, EventArgs.Empty);
    }

    private void CommitFilterSelection()
    {
        // SelectedIndex is -1 when nothing is selected, and that value is never written to the
        // draft.
        if (_loading || FilterComboBox.SelectedIndex < 0)
        {
            return;
        }

        int before = _values.FilterIndex;
        _values.FilterIndex = FilterComboBox.SelectedIndex;
        DiagnosticLog.Write(
            "filter-select",
            $"before={before} selected={FilterComboBox.SelectedIndex} after={_values.FilterIndex} items={FilterComboBox.Items.Count}"
        );
    }

    private void OnBrightnessResetClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        _values.ResetBrightness();
    }

    private void OnSaveToFileClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        SaveToFileRequested?.Invoke(this, EventArgs.Empty);
    }
}
