/*
 * Shows one message bubble at a time and clears it on tap, when the timer fires, or when given
 * blank text. Post holds the bubble visible and restarts the timer so the newest message gets its
 * full duration; PostBriefFade stops the timer and leaves hiding to FadeAway.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace XView.App.Overlays;

public sealed partial class ToastHost : UserControl
{
    private static readonly TimeSpan DefaultDuration = TimeSpan.FromSeconds(4);

    private readonly DispatcherTimer _timer = new();
    private readonly FadeAway _fade;

    public ToastHost()
    {
        InitializeComponent();
        _fade = new FadeAway(Bubble, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        _timer.Tick += OnTick;
        Unloaded += OnUnloaded;
    }

    public void Post(string message)
    {
        Post(message, DefaultDuration);
    }

    public void Post(string message, TimeSpan duration)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            Dismiss();
            return;
        }

        MessageText.Text = message;
        _fade.Hold();
        // Stopping before setting Interval restarts the countdown, so an earlier message's
        // remaining time is dropped.
        _timer.Stop();
        // Zero or negative durations fall back to the four-second default.
        _timer.Interval = duration > TimeSpan.Zero ? duration : DefaultDuration;
        _timer.Start();
    }

    public void PostBriefFade(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            Dismiss();
            return;
        }

        _timer.Stop();
        MessageText.Text = message;
        _fade.Show();
    }

    public void Dismiss()
    {
        _timer.Stop();
        _fade.Dismiss();
        MessageText.Text = string.Empty;
    }

    private void OnTick(object? sender, object e)
    {
        Dismiss();
    }

    private void OnBubbleTapped(object sender, TappedRoutedEventArgs e)
    {
        // Marking it handled keeps the tap from reaching content under the bubble.
        e.Handled = true;
        Dismiss();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _timer.Stop();
        _timer.Tick -= OnTick;
    }
}
