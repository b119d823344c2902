/*
 * Drives a toolbar status line through four phases: Begin starts Running, Report updates progress
 * only while Running, Complete or Fail ends the run, and Clear hides the line again. Every
 * bindable property is computed from the private phase and fields. Phase changes therefore call
 * RaiseAll to notify all of them, while Report notifies only the progress value and text.
 * RequestView raises ViewRequested with the result path, which is exposed only in the Completed
 * phase.
 */
namespace XView.App.Upscale;

using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml;
using System;
using System.Globalization;
using System.IO;

/// <summary>
/// <para>
/// The toolbar's AI-upscale status line: silent until something is running, then its
/// progress, then the finished file's name — the line doubles as the way back to it.
/// </para>
/// </summary>
public sealed class UpscaleStatusNotice : ObservableObject
{
    private Phase _phase;
    private double _percent;
    private int _completed;
    private int _total;
    private string? _resultPath;
    private string _fileName = string.Empty;
    private string _failure = string.Empty;

    public event EventHandler<UpscaleViewRequestedEventArgs>? ViewRequested;

    public Visibility Visibility => _phase == Phase.Idle ? Visibility.Collapsed : Visibility.Visible;

    public Visibility ProgressVisibility => _phase == Phase.Running ? Visibility.Visible : Visibility.Collapsed;

    public Visibility ViewVisibility => _phase == Phase.Completed && _resultPath is not null ? Visibility.Visible : Visibility.Collapsed;

    public double ProgressValue => Math.Clamp(_percent, 0.0, 100.0);

    /// <summary>
    /// With a total of zero, as Begin leaves it, the page count is left out; after Report(42.4, 3,
    /// 10) the text shows 42% and 3/10.
    /// </summary>
    public string Text => _phase switch
    {
        Phase.Running => _total > 0
            ? string.Create(CultureInfo.CurrentCulture, $"AI 업스케일 {ProgressValue:F0}% · {_completed}/{_total}쪽 · {_fileName}")
            : string.Create(CultureInfo.CurrentCulture, $"AI 업스케일 {ProgressValue:F0}% · {_fileName}"),
        Phase.Completed => "AI 업스케일 완료 · " + _fileName,
        Phase.Failed => "AI 업스케일 실패 · " + _fileName + " · " + _failure,
        _ => string.Empty,
    };

    public string? ResultPath => _phase == Phase.Completed ? _resultPath : null;

    public bool IsFailed => _phase == Phase.Failed;

    public void Begin(string path)
    {
        _phase = Phase.Running;
        _fileName = Path.GetFileName(path);
        _percent = 0.0;
        _completed = 0;
        _total = 0;
        _resultPath = null;
        _failure = string.Empty;
        RaiseAll();
    }

    public void Report(double percent, int completed, int total)
    {
        if (_phase != Phase.Running)
        {
            return;
        }

        // A NaN percent keeps the last value and negative counts are raised to zero; out-of-range
        // percentages are clamped only when read through ProgressValue.
        _percent = double.IsNaN(percent) ? _percent : percent;
        _completed = Math.Max(0, completed);
        _total = Math.Max(0, total);
        OnPropertyChanged(nameof(ProgressValue));
        OnPropertyChanged(nameof(Text));
    }

    public void Complete(string resultPath)
    {
        _phase = Phase.Completed;
        _resultPath = resultPath;
        _fileName = Path.GetFileName(resultPath);
        _percent = 100.0;
        RaiseAll();
    }

    public void Fail(string reason)
    {
        // _fileName is left as it is, so after Begin the failure line names the source file.
        _phase = Phase.Failed;
        _failure = Shorten(reason);
        _resultPath = null;
        RaiseAll();
    }

    public void Clear()
    {
        // Only the phase and path are reset here; Begin reinitialises the rest before the progress
        // shows again.
        _phase = Phase.Idle;
        _resultPath = null;
        RaiseAll();
    }

    public void RequestView()
    {
        // Reading ResultPath rather than the field means the event fires only in the Completed
        // phase.
        string? path = ResultPath;
        if (path is not null)
        {
            ViewRequested?.Invoke(this, new UpscaleViewRequestedEventArgs(path));
        }
    }

    private static string Shorten(string? reason)
    {
        string value = (reason ?? string.Empty).Trim();
        // A reason over 60 characters keeps its first 57 and gains an ellipsis, giving 58
        // characters.
        return value.Length > 60 ? value[..57] + "…" : value;
    }

    private void RaiseAll()
    {
        OnPropertyChanged(nameof(Visibility));
        OnPropertyChanged(nameof(ProgressVisibility));
        OnPropertyChanged(nameof(ViewVisibility));
        OnPropertyChanged(nameof(ProgressValue));
        OnPropertyChanged(nameof(Text));
        OnPropertyChanged(nameof(ResultPath));
        OnPropertyChanged(nameof(IsFailed));
    }

    private enum Phase
    {
        Idle,
        Running,
        Completed,
        Failed,
    }
}

public sealed class UpscaleViewRequestedEventArgs : EventArgs
{
    public UpscaleViewRequestedEventArgs(string path) => Path = path;

    public string Path { get; }
}
