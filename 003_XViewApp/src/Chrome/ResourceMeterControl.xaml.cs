using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using XView.App.Diagnostics;

namespace XView.App.Chrome;

// 상단 메뉴 바의 CPU · RAM · GPU 사용률 표시. 1초 표본은 `ResourceMeter`가 내고, 수치 텍스트는
// `UsageText`로 만든다. 세 수치는 같은 길이 기준의 세로 막대로 그린다.
public sealed partial class ResourceMeterControl : UserControl
{
    // 막대의 기준 세로 길이.
    internal const double TrackLength = 16d;

    ResourceMeter? _meter;
    XamlRoot? _watchedRoot;
    bool _isActive;

    public ResourceMeterControl()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    // 끄면 샘플링을 멈추고 CPU·RAM·GPU를 함께 알 수 없음으로 비운다.
    public bool IsActive
    {
        get => _isActive;
        set
        {
            if (_isActive == value) return;
            _isActive = value;
            ApplyActive();
        }
    }

    // 값을 얻을 수 없으면 그 수치만 알 수 없음으로 표시한다(값을 지어내지 않는다).
    void Show(ResourceSample? sample)
    {
        var cpu = sample?.CpuPercent;
        // RAM is shown as a share of machine memory derived from the working set, not as raw
        // bytes.
        var ram = sample.HasValue ? MemoryUsageRate.MachinePercent(sample.Value.WorkingSetBytes) : null;
        var gpu = sample?.GpuPercent;

        Apply(CpuFill, CpuUnknown, cpu);
        Apply(RamFill, RamUnknown, ram);
        Apply(GpuFill, GpuUnknown, gpu);

        // The accessible name repeats all three values as text, since the bars alone carry no
        // readable number.
        AutomationProperties.SetName(
            this, string.Create(CultureInfo.CurrentCulture,
                $"CPU {UsageText.Percent(cpu)} · RAM {UsageText.Percent(ram)} · GPU {UsageText.Percent(gpu)}"));
    }

    // 값이 있으면 비율 높이의 막대만, 값이 없으면 알 수 없음 표시만 그린다.
    static void Apply(FrameworkElement fill, UIElement unknown, double? percent)
    {
        fill.Height = UsageBarLength.Of(percent, TrackLength);
        unknown.Visibility = percent.HasValue ? Visibility.Collapsed : Visibility.Visible;
    }

    // 보이지 않는 창에서는 표본 타이머를 세우지 않는다(활성 + 창이 보이는 동안만 샘플링).
    bool ShouldSample => _isActive && (XamlRoot?.IsHostVisible ?? false);

    // 샘플링할 수 있으면 계측을 시작하고, 아니면 멈추고 표시를 비운다.
    void ApplyActive()
    {
        if (ShouldSample)
        {
            // The meter is reused across stop and start, and is created only on the first
            // activation.
            _meter ??= new ResourceMeter(Show);
            _meter.Start();
        }
        else
        {
            _meter?.Stop();

            // 마지막 값을 고정하지 않는다: 숨겨진 뒤 다시 켰을 때 이전 수치가 잠깐 보이지 않게 소거한다.
            Show(null);
        }
    }

    void OnLoaded(object? sender, RoutedEventArgs args)
    {
        // Subscribe to only one root so a repeated Loaded does not attach the handler twice.
        if (_watchedRoot is null && XamlRoot is not null)
        {
            _watchedRoot = XamlRoot;
            _watchedRoot.Changed += OnXamlRootChanged;
        }

        ApplyActive();
    }

    /// <summary>
    /// Host visibility changes arrive here, so sampling pauses and resumes with the window.
    /// </summary>
    void OnXamlRootChanged(XamlRoot sender, XamlRootChangedEventArgs args) => ApplyActive();

    void OnUnloaded(object? sender, RoutedEventArgs args)
    {
        if (_watchedRoot is not null)
        {
            _watchedRoot.Changed -= OnXamlRootChanged;
            _watchedRoot = null;
        }

        // The backing field is set directly because ApplyActive is not needed; the meter is
        // disposed and the display cleared right after.
        _isActive = false;
        _meter?.Dispose();
        _meter = null;
        Show(null);
    }
}
