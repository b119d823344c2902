using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media.Animation;

namespace XView.App.Overlays;

/// <summary>
/// "Appear, hold, fade" for a single overlay element.
///
/// One element per instance; every entry stops the clock and restarts it, so a fresh card
/// replaces the running one instead of queueing behind it.
/// </summary>
public sealed class FadeAway
{
    private readonly UIElement _target;
    private readonly Storyboard _storyboard;

    public FadeAway(UIElement target, TimeSpan hold, TimeSpan fade)
    {
        ArgumentNullException.ThrowIfNull(target);
        _target      = target;
        // The storyboard is built once; hold and fade are fixed for the life of this instance.
        _storyboard  = Build(target, hold, hold + fade);
    }

    /// Begin the timed sequence: the storyboard shows the element, holds it for `hold`,
    /// then fades it out over `fade`.
    public void Show()
    {
        // Stop first so a running sequence is discarded rather than finished; Begin then restarts
        // from zero, which is why a new card replaces the old one.
        _storyboard.Stop();
        // Reset to hidden before Begin so nothing from the previous run shows before the first key
        // frame applies.
        _target.Opacity    = 0;
        _target.Visibility = Visibility.Collapsed;
        _storyboard.Begin();
    }

    /// Stop the clock and hold the element at full strength — for content whose
    /// lifetime is decided elsewhere than the timeline.
    public void Hold()
    {
        _storyboard.Stop();
        _target.Opacity    = 1;
        _target.Visibility = Visibility.Visible;
    }

    /// Cut the sequence short: stop the clock and hide the element at once.
    public void Dismiss()
    {
        _storyboard.Stop();
        _target.Opacity    = 0;
        _target.Visibility = Visibility.Collapsed;
    }

    private static Storyboard Build(UIElement target, TimeSpan hold, TimeSpan total)
    {
        var opacity = new DoubleAnimationUsingKeyFrames();
        opacity.KeyFrames.Add(new DiscreteDoubleKeyFrame { KeyTime = TimeSpan.Zero, Value = 1 });
        // Second frame at the same value keeps the element fully opaque for the whole hold; the
        // fade runs only between hold and total.
        opacity.KeyFrames.Add(new LinearDoubleKeyFrame { KeyTime = hold,  Value = 1 });
        opacity.KeyFrames.Add(new LinearDoubleKeyFrame { KeyTime = total, Value = 0 });
        Storyboard.SetTarget(opacity, target);
        Storyboard.SetTargetProperty(opacity, "Opacity");

        // Absent from the screen and from the hit test once the fade settles.
        var hide = new ObjectAnimationUsingKeyFrames();
        hide.KeyFrames.Add(new DiscreteObjectKeyFrame { KeyTime = TimeSpan.Zero, Value = Visibility.Visible });
        // Collapsing at total, not before, lets the fade reach 0 first; a zero fade collapses at
        // the end of the hold.
        hide.KeyFrames.Add(new DiscreteObjectKeyFrame { KeyTime = total, Value = Visibility.Collapsed });
        Storyboard.SetTarget(hide, target);
        Storyboard.SetTargetProperty(hide, "Visibility");

        var storyboard = new Storyboard();
        storyboard.Children.Add(opacity);
        storyboard.Children.Add(hide);
        return storyboard;
    }
}
