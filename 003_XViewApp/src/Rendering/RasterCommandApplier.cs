/*
 * Applies one render command to a raster view. Apply first offers the command to TryMove (pan and
 * wheel scroll), then to TryPresent (zoom and fit mode), and returns true when either one claims
 * it. Page navigation, view mode, reading direction and rotation kinds are claimed but leave the
 * view unchanged. Kinds in neither list return false.
 */
using XView.Render.Viewport;

namespace XView.App.Rendering;

internal static class RasterCommandApplier
{
    /// <summary>
    /// Distance in DIPs for one wheel step of a ScrollBy command.
    /// </summary>
    private const float WheelStepDip = 96f;

    public static bool Apply(RasterView view, in RenderCommand command)
    {
        ArgumentNullException.ThrowIfNull(view);
        // The `||` short-circuits, so TryPresent runs only when TryMove returns false.
        return TryMove(view, in command)
            || TryPresent(view, in command);
    }

    private static bool TryMove(RasterView view, in RenderCommand command)
    {
        switch (command.Kind)
        {
            case RenderCommandKind.PanBy:
                view.Viewport.PanBy(command.X, command.Y);
                return true;
            case RenderCommandKind.ScrollBy:
                // X counts wheel steps and only the vertical axis moves; for example, X = 2 pans
                // by (0, -192).
                view.Viewport.PanBy(0f, -command.X * WheelStepDip);
                return true;
            case RenderCommandKind.Next:
            case RenderCommandKind.Previous:
            case RenderCommandKind.First:
            case RenderCommandKind.Last:
            case RenderCommandKind.StepBy:
            case RenderCommandKind.PageJump:
            case RenderCommandKind.GoToPage:
                // Keep the command handled so the shared route cannot fall through to another mode.
                return true;
            default:
                return false;
        }
    }

    private static bool TryPresent(RasterView view, in RenderCommand command)
    {
        switch (command.Kind)
        {
            case RenderCommandKind.ZoomBy:
                // X scales the current zoom, so zoom 2 with X = 1.5 requests 3. Y and Z pass
                // through unchanged.
                view.Viewport.ZoomTo(
                    view.Viewport.Transform.Zoom * command.X,
                    command.Y,
                    command.Z);
                return true;
            case RenderCommandKind.CycleFitMode:
                view.Viewport.SetFitMode(NextFit(view.Viewport.FitMode));
                return true;
            case RenderCommandKind.SetFitMode:
                // X is truncated to an int before the cast, so 2.9 selects the FitMode whose value
                // is 2.
                view.Viewport.SetFitMode((FitMode)(int)command.X);
                return true;
            case RenderCommandKind.SetViewMode:
            case RenderCommandKind.ToggleReadingDirection:
            case RenderCommandKind.SetReadingDirection:
            case RenderCommandKind.RotateBy:
            case RenderCommandKind.ResetRotation:
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Cycles Free, FitWidth, FitHeight, FitScreen and back to Free; any other mode restarts at Free.
    /// </summary>
    private static FitMode NextFit(FitMode mode) =>
        mode switch
        {
            FitMode.Free => FitMode.FitWidth,
            FitMode.FitWidth => FitMode.FitHeight,
            FitMode.FitHeight => FitMode.FitScreen,
            _ => FitMode.Free,
        };
}
