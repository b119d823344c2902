/*
 * A status bar control that shows the viewer state, an update notice and an upscale notice, and
 * passes upscale view clicks on to that notice.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using XView.App.Update;
using XView.App.Upscale;

namespace XView.App.Controls;

public sealed partial class ViewerStatusBar : UserControl
{
    private ViewerState? _state;
    private UpdateNotice? _updateNotice;
    private UpscaleStatusNotice? _upscaleNotice;

    public ViewerStatusBar()
    {
        InitializeComponent();
    }

    public ViewerState? State
    {
        get => _state;
        set
        {
            _state = value;
            // The plain fields raise no change notification, so each setter calls
            // Bindings.Update() to re-read the compiled bindings.
            Bindings.Update();
        }
    }

    public UpdateNotice? UpdateNotice
    {
        get => _updateNotice;
        set
        {
            _updateNotice = value;
            Bindings.Update();
        }
    }

    public UpscaleStatusNotice? UpscaleNotice
    {
        get => _upscaleNotice;
        set
        {
            _upscaleNotice = value;
            Bindings.Update();
        }
    }

    private void OnUpscaleViewClick(object sender, RoutedEventArgs e)
    {
        // If no upscale notice is set, the click does nothing.
        _upscaleNotice?.RequestView();
    }
}
