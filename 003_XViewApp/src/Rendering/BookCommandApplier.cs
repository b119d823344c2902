/*
 * Applies one RenderCommand to a single book's view state. Apply offers the command first to the
 * navigation handler, which moves the page through BookNavigator, and then to the presentation
 * handler, which changes the viewport, fit mode, view mode or reading direction. Each handler
 * returns false for kinds it does not handle, so Apply returns false only when neither one claims
 * the command. Numeric arguments arrive in command.X, with Y and Z passed along only for zoom, and
 * are cast to int or to enums where needed.
 */
using XView.Abstractions;
using XView.Render.Layout;
using XView.Render.Viewport;

namespace XView.App.Rendering;

/// <summary>책 하나의 보기 상태를 순수 <see cref="RenderCommand"/> 앞에서 바꾼다.</summary>
/// <remarks>창 소속이 없어 <see cref="BookStage"/>와 <see cref="Windowing.RenderWindowHost"/>가 공유한다.</remarks>
internal static class BookCommandApplier
{
    /// <summary>책 요청을 적용하면 <see langword="true"/>를 반환한다.</summary>
    public static bool Apply(BookView book, in RenderCommand command)
    {
        ArgumentNullException.ThrowIfNull(book);
        // The || stops at the first handler that claims the command, so TryPresent runs only when
        // TryNavigate has returned false.
        return TryNavigate(book, in command) || TryPresent(book, in command);
    }

    /// <summary>돌리는 방향만으로 바뀌는 탐색 명령.</summary>
    private static bool TryNavigate(BookView book, in RenderCommand command)
    {
        switch (command.Kind)
        {
            case RenderCommandKind.Next: BookNavigator.Step(book, +1); break;
            case RenderCommandKind.Previous: BookNavigator.Step(book, -1); break;
            // The int cast truncates toward zero, so 2.7 steps 2 pages and -0.5 steps 0, which
            // Step ignores.
            case RenderCommandKind.StepBy: BookNavigator.Step(book, (int)command.X); break;
            // Only a positive X jumps forward; zero or a negative X jumps back.
            case RenderCommandKind.PageJump: BookNavigator.JumpPages(book, forward: command.X > 0f); break;
            case RenderCommandKind.First: BookNavigator.GoTo(book, 0, NavigationIntent.Jump); break;
            // An empty book gives -1 here, but GoTo returns early when PageCount is zero.
            case RenderCommandKind.Last: BookNavigator.GoTo(book, book.PageCount - 1, NavigationIntent.Jump); break;
            case RenderCommandKind.GoToPage: BookNavigator.GoTo(book, (int)command.X, NavigationIntent.Jump); break;
            // X counts wheel notches, and Wheel turns each notch into a quarter of the viewport
            // height.
            case RenderCommandKind.ScrollBy: BookNavigator.Wheel(book, command.X); break;
            default: return false;
        }
        return true;
    }

    /// <summary>그림이 어떻게 보이는지만 바뀌는 명령.</summary>
    private static bool TryPresent(BookView book, in RenderCommand command)
    {
        switch (command.Kind)
        {
            case RenderCommandKind.PanBy: book.Viewport.PanBy(command.X, command.Y); break;
            case RenderCommandKind.ZoomBy:
                // X multiplies the current zoom, so 1.25 at zoom 2 asks for 2.5.
                book.Viewport.ZoomTo(book.Viewport.Transform.Zoom * command.X, command.Y, command.Z);
                break;
            case RenderCommandKind.CycleFitMode: book.Viewport.SetFitMode(NextFit(book.Viewport.FitMode)); break;
            case RenderCommandKind.SetFitMode: book.Viewport.SetFitMode((FitMode)(int)command.X); break;
            case RenderCommandKind.SetViewMode:
                // 보는 방식을 바꾸며 보던 위치를 새 방식으로 다시 맞춘다(단순→묶음의 짝 기준처럼).
                book.ModeKind = (ViewModeKind)(int)command.X;
                // Going to the same index again reapplies the clamp and the Jump intent under the
                // new mode, and in webtoon mode it scrolls to that page's offset.
                BookNavigator.GoTo(book, book.CurrentIndex, NavigationIntent.Jump);
                break;
            case RenderCommandKind.ToggleReadingDirection:
                book.Direction = book.Direction == ReadingDirection.RightToLeft
                    ? ReadingDirection.LeftToRight
                    : ReadingDirection.RightToLeft;
                break;
            case RenderCommandKind.SetReadingDirection:
                book.Direction = (ReadingDirection)(int)command.X;
                break;
            case RenderCommandKind.RotateBy: RotateBy(book, command.X); break;
            case RenderCommandKind.ResetRotation: book.Viewport.ResetOrientation(); break;
            default: return false;
        }
        return true;
    }

    private static void RotateBy(BookView book, float degrees)
    {
        // The value is rounded to quarter turns, and the double modulo keeps negatives in 0..3:
        // -90 gives -1, then 3, a counter-clockwise turn; 450 gives 5, then 1, a clockwise turn. A
        // result of 0 leaves the orientation unchanged.
        switch (((int)MathF.Round(degrees / 90f) % 4 + 4) % 4)
        {
            case 1: book.Viewport.RotateClockwise(); break;
            case 2: book.Viewport.RotateHalfTurn(); break;
            case 3: book.Viewport.RotateCounterClockwise(); break;
        }
    }

    /// <summary>
    /// Cycles Original, FitWidth, FitHeight, FitScreen, then back; any other mode restarts at
    /// Original.
    /// </summary>
    private static FitMode NextFit(FitMode mode) => mode switch
    {
        FitMode.Original => FitMode.FitWidth,
        FitMode.FitWidth => FitMode.FitHeight,
        FitMode.FitHeight => FitMode.FitScreen,
        _ => FitMode.Original,
    };
}
