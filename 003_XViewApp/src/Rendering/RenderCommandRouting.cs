/*
 * Decides, for every render command kind, whether the render loop handles it itself or passes it
 * to the active stage's own handling, so that new kinds cannot be routed silently.
 */
using System;

namespace XView.App.Rendering;

/// <summary>요청 종류가 책 화면이 맡는 조작인지, 렌더 루프가 직접 처리하는 요청인지 가른다.</summary>
internal static class RenderCommandRouting
{
    /// <summary>
    /// Returns false for loop-level requests such as redraw, resize, interpolation, brightness, and
    /// opening, surrendering or closing a book. Returns true for navigation, scrolling, zoom, fit,
    /// view mode, reading direction and rotation. Any unlisted kind throws, so each new kind must
    /// be added here.
    /// </summary>
    public static bool IsBookCommand(RenderCommandKind kind) => kind switch
    {
        RenderCommandKind.Redraw
            or RenderCommandKind.OpenBook
            or RenderCommandKind.CloseBook
            or RenderCommandKind.SurrenderBook
            or RenderCommandKind.DropHeldFrame
            or RenderCommandKind.Resize
            or RenderCommandKind.SetInterpolation
            or RenderCommandKind.SetBrightness
            or RenderCommandKind.SetShrinkOversizedOnly => false,

        RenderCommandKind.Next
            or RenderCommandKind.Previous
            or RenderCommandKind.First
            or RenderCommandKind.Last
            or RenderCommandKind.StepBy
            or RenderCommandKind.PageJump
            or RenderCommandKind.GoToPage
            or RenderCommandKind.ScrollBy
            or RenderCommandKind.PanBy
            or RenderCommandKind.ZoomBy
            or RenderCommandKind.CycleFitMode
            or RenderCommandKind.SetFitMode
            or RenderCommandKind.SetViewMode
            or RenderCommandKind.ToggleReadingDirection
            or RenderCommandKind.SetReadingDirection
            or RenderCommandKind.RotateBy
            or RenderCommandKind.ResetRotation => true,

        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "이 요청 종류를 처리하는 곳이 없다. RenderCommandRouting 과 처리부에 함께 더한다."),
    };
}
