using System;
using System.Diagnostics.CodeAnalysis;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using XView.App.Controls;

namespace XView.App.Overlays;

/// <summary>
/// A passive top edge progress bar for the current page in Full View, placed in upright
/// UI space after the display rotation. In Fit mode it stays fully visible; otherwise a
/// page navigation in Full View shows it for a brief hold, then it fades.
/// </summary>
public sealed partial class FullScreenPageProgressOverlay : UserControl
{
    /// <summary>How long a newly-relevant progress view remains at full opacity.</summary>
    internal static readonly TimeSpan HoldDuration = TimeSpan.FromSeconds(2);

    /// <summary>How long the opacity change takes once the hold has elapsed.</summary>
    internal static readonly TimeSpan FadeDuration = TimeSpan.FromSeconds(1);

    private readonly FadeAway _fade;
    private ViewerStatus _previousStatus;
    private XView.Render.Viewport.QuarterTurn _turn;

    public FullScreenPageProgressOverlay()
    {
        this.InitializeComponent();
        _fade = new FadeAway(PageProgress, HoldDuration, FadeDuration);
        Unloaded += OnUnloaded;
    }

    /// <summary>Applies the viewer's projected progress and page-navigation event state.</summary>
    public void Apply(in ViewerStatus current)
    {
        // Observe runs on every Apply, even when the bar stays pinned in Fit mode, so the stored
        // status never goes stale and a later mode switch does not read as a navigation.
        var changed = NavigationProgressTrigger.Observe(ref _previousStatus, current);
        var shouldReveal = current.IsFullScreen && changed;

        // Maximum is kept at least 1, so an empty book (PageCount 0) still gives the bar a valid
        // range.
        PageProgress.Maximum = Math.Max(1, current.PageCount);
        // With 12 pages, a CurrentPage of 15 shows as 12 and -1 shows as 0; with 0 pages the range
        // is 0 to 1.
        PageProgress.Value = Math.Clamp(current.CurrentPage, 0, Math.Max(1, current.PageCount));
        _turn = current.Orientation.Turn;
        ApplyPlacement();

        // Fit mode takes precedence over a navigation: the bar stays pinned at full opacity, and
        // any running hold or fade is cancelled first.
        if (current.IsFullScreen && !current.IsBusy && current.PageCount > 0
            && current.Fit == XView.Render.Viewport.FitMode.FitScreen)
        {
            _fade.Dismiss();
            PageProgress.Visibility = Visibility.Visible;
            PageProgress.Opacity = 1;
            return;
        }

        // Only a navigation while in Full View starts the hold-then-fade; otherwise a running fade
        // is left to finish.
        if (shouldReveal)
        {
            _fade.Show();
            return;
        }

        // Leaving Full View, going busy or losing all pages cancels the hold or fade outright.
        if (!current.IsFullScreen || current.IsBusy || current.PageCount <= 0)
        {
            _fade.Dismiss();
        }
    }

    /// <summary>
    /// Dismisses any in-flight hold or fade and restores full opacity when Full View is
    /// exited — otherwise a fade started moments earlier keeps running on the overlay
    /// after it is hidden — and re-seeds the page trigger so the returning projection's
    /// restored page does not present as a new navigation.
    /// </summary>
    public void Reset(in ViewerStatus current)
    {
        _fade.Dismiss();
        // Seeding the previous status with the current one makes the next Apply see no change for
        // the restored page.
        _previousStatus = current;
        PageProgress.Maximum = Math.Max(1, current.PageCount);
        PageProgress.Value = Math.Clamp(current.CurrentPage, 0, Math.Max(1, current.PageCount));
        _turn = current.Orientation.Turn;
        ApplyPlacement();

        if (current.IsFullScreen && !current.IsBusy && current.PageCount > 0
            && current.Fit == XView.Render.Viewport.FitMode.FitScreen)
        {
            PageProgress.Visibility = Visibility.Visible;
            PageProgress.Opacity = 1;
        }
    }

    /// <summary>
    /// The overlay re-resolves its top-edge placement whenever its own size changes.
    /// </summary>
    private void OnSizeChanged(object sender, SizeChangedEventArgs e) => ApplyPlacement();

    private void ApplyPlacement()
    {
        // The length, offset and angle come from the overlay's own size and the quarter-turn, so
        // this has to run again after either changes.
        var placement = RotatedEdgeProgressPlacement.Resolve(ActualWidth, ActualHeight, _turn);
        PageProgress.Width = placement.Length;
        Microsoft.UI.Xaml.Controls.Canvas.SetLeft(PageProgress, placement.Left);
        Microsoft.UI.Xaml.Controls.Canvas.SetTop(PageProgress, placement.Top);
        ProgressRotation.Angle = placement.Angle;
    }

    /// <summary>
    /// A pending fade timer must not outlive the visual tree, or its callback could fire
    /// after this overlay is disconnected and attempt to animate a dead element.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // The handler is detached as well, so the overlay does not keep itself subscribed once it
        // leaves the tree.
        _fade.Dismiss();
        Unloaded -= OnUnloaded;
    }
}
