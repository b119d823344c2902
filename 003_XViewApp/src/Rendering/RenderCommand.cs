using XView.Abstractions;
using XView.Render.Backend;
using XView.Render.Viewport;

namespace XView.App.Rendering;

/// <summary>UI에서 렌더 루프로 보내는 조작 요청</summary>
public readonly record struct RenderCommand(
    RenderCommandKind Kind,
    float X = 0,
    float Y = 0,
    float Z = 0,
    object? Payload = null);
