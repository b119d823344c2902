using Microsoft.Graphics.Canvas.Effects;

namespace XView.Render.Shaders;

/// <summary>
/// 셰이더 이름별 <see cref="PixelShaderEffect"/> 캐시 — 한 번 만든 효과를 재사용하고,
/// <see cref="Release"/>·<see cref="Dispose"/>에서 효과의 입력 참조(<c>Source1</c>~<c>Source8</c>)를 끊는다.
/// </summary>
public sealed class ShaderEffectCache : IDisposable
{
    /// <summary>픽셀 셰이더 효과의 입력 슬롯 수(<c>Source1</c>~<c>Source8</c>).</summary>
    public const int MaxSourceSlots = 8;

    /// <summary>
    /// Names are matched ordinally and case-sensitively, the same way as the resource lookup.
    /// </summary>
    private readonly Dictionary<string, PixelShaderEffect> _effects =
        new(StringComparer.Ordinal);

    private bool _disposed;

    /// <summary>캐시된 효과 수.</summary>
    public int EffectCount => _effects.Count;

    /// <summary>
    /// 셰이더 이름에 대한 효과 — 없으면 번들 바이트코드로 만들어 캐시한다.
    /// </summary>
    public PixelShaderEffect Get(string shaderName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(shaderName);
        // The disposed check comes after argument validation, so a blank name throws
        // ArgumentException even after disposal.
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (_effects.TryGetValue(shaderName, out PixelShaderEffect? existing))
            return existing;

        // A failed load throws before anything is added, so a missing shader is never cached and
        // is retried on the next call.
        PixelShaderEffect effect = new(ShaderBytecode.Load(shaderName));
        _effects.Add(shaderName, effect);
        return effect;
    }

    /// <summary>모든 효과의 입력 참조를 끊는다 — 효과 자체는 캐시에 남는다.</summary>
    public void Release()
    {
        foreach (PixelShaderEffect effect in _effects.Values)
            ClearSources(effect);
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        // The flag is set before the loop, so a repeated Dispose does nothing.
        _disposed = true;
        foreach (PixelShaderEffect effect in _effects.Values)
        {
            // The input references are cleared before disposal so that the effects stop holding
            // their source surfaces.
            ClearSources(effect);
            effect.Dispose();
        }
        _effects.Clear();
    }

    private static void ClearSources(PixelShaderEffect effect)
    {
        effect.Source1 = null;
        effect.Source2 = null;
        effect.Source3 = null;
        effect.Source4 = null;
        effect.Source5 = null;
        effect.Source6 = null;
        effect.Source7 = null;
        effect.Source8 = null;
    }
}
