using XView.Abstractions;
using XView.App.Rendering;
using XView.Render.Layout;
using XView.Render.Viewport;

namespace XView.App.Input;

/// <summary>
/// Turns a render-bound <see cref="InputCommand"/> into the render commands it stands for. Most
/// become one command; choosing a view mode becomes two (the mode, then the reading direction it
/// implies), the same pair the menus post.
/// </summary>
public static class RenderCommandMap
{
    /// <summary>Zoom factor of one key step, the same step the toolbar buttons use.</summary>
    public const float ZoomStep = 1.25f;

    /// <summary>
    /// Returns how many of <paramref name="first"/> and <paramref name="second"/> were written:
    /// 0 for a command the renderer does not take.
    /// </summary>
    public static int Map(InputCommand command, in InputContext context, out RenderCommand first, out RenderCommand second)
    {
        second = default;
        switch (command)
        {
            case InputCommand.ViewSingle:
                // Single page keeps the direction already in use.
                return Pair(ViewModeKind.Single, context.Direction, out first, out second);
            case InputCommand.ViewSpread:
                return Pair(ViewModeKind.Spread, ReadingDirection.LeftToRight, out first, out second);
            case InputCommand.ViewSpreadRightToLeft:
                return Pair(ViewModeKind.Spread, ReadingDirection.RightToLeft, out first, out second);
            case InputCommand.ViewContinuous:
                return Pair(ViewModeKind.Webtoon, ReadingDirection.TopToBottom, out first, out second);
        }

        RenderCommand? single = command switch
        {
            InputCommand.NextPage => new RenderCommand(RenderCommandKind.Next),
            InputCommand.PreviousPage => new RenderCommand(RenderCommandKind.Previous),
            InputCommand.JumpForward => new RenderCommand(RenderCommandKind.PageJump, 1f),
            InputCommand.JumpBackward => new RenderCommand(RenderCommandKind.PageJump, -1f),
            InputCommand.FirstPage => new RenderCommand(RenderCommandKind.First),
            InputCommand.LastPage => new RenderCommand(RenderCommandKind.Last),
            // A positive scroll moves down the page; the amount is in wheel notches.
            InputCommand.ScrollUp => new RenderCommand(RenderCommandKind.ScrollBy, -context.Amount),
            InputCommand.ScrollDown => new RenderCommand(RenderCommandKind.ScrollBy, context.Amount),
            InputCommand.CloseFile => new RenderCommand(RenderCommandKind.CloseBook),
            InputCommand.ToggleReadingDirection => new RenderCommand(RenderCommandKind.ToggleReadingDirection),
            InputCommand.FitWindow => Fit(FitMode.FitScreen),
            InputCommand.FitWidth => Fit(FitMode.FitWidth),
            InputCommand.FitHeight => Fit(FitMode.FitHeight),
            InputCommand.OriginalSize => Fit(FitMode.Original),
            InputCommand.CycleFit => new RenderCommand(RenderCommandKind.CycleFitMode),
            InputCommand.ZoomIn => Zoom(ZoomStep, in context),
            InputCommand.ZoomOut => Zoom(1f / ZoomStep, in context),
            InputCommand.RotateClockwise => new RenderCommand(RenderCommandKind.RotateBy, 90f),
            InputCommand.RotateCounterClockwise => new RenderCommand(RenderCommandKind.RotateBy, -90f),
            InputCommand.RotateHalfTurn => new RenderCommand(RenderCommandKind.RotateBy, 180f),
            InputCommand.ResetRotation => new RenderCommand(RenderCommandKind.ResetRotation),
            _ => null,
        };
        first = single.GetValueOrDefault();
        return single.HasValue ? 1 : 0;
    }

    private static int Pair(ViewModeKind mode, ReadingDirection direction, out RenderCommand first, out RenderCommand second)
    {
        first = new RenderCommand(RenderCommandKind.SetViewMode, (int)mode);
        second = new RenderCommand(RenderCommandKind.SetReadingDirection, (int)direction);
        return 2;
    }

    private static RenderCommand Fit(FitMode fit) => new(RenderCommandKind.SetFitMode, (int)fit);

    /// <summary>Zooms about the anchor; the amount (wheel notches) compounds the step.</summary>
    private static RenderCommand Zoom(float step, in InputContext context) =>
        new(RenderCommandKind.ZoomBy, MathF.Pow(step, context.Amount), context.AnchorX, context.AnchorY);
}
