namespace XView.Render.Shaders;

/// <summary>
/// D2D 픽셀 셰이더 바이트코드 로더 — 어셈블리에 포함 리소스로 심긴
/// <c>XView.Render.Shaders.&lt;이름&gt;.bin</c>을 읽는다.
/// </summary>
public static class ShaderBytecode
{
    private const string ResourcePrefix = "XView.Render.Shaders.";
    private const string ResourceSuffix = ".bin";

    /// <summary>심긴 셰이더 이름 — 포함 리소스 목록에서 찾는다(서수 정렬).</summary>
    public static IReadOnlyList<string> Names => KnownNames;

    /// <summary>지정한 셰이더의 바이트코드를 읽는다 — 없으면 <see cref="InvalidOperationException"/>.</summary>
    public static byte[] Load(string shaderName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(shaderName);
        string resource = ResourcePrefix + shaderName + ResourceSuffix;
        using Stream? stream = typeof(ShaderBytecode).Assembly.GetManifestResourceStream(resource);
        if (stream is null)
            throw new InvalidOperationException(
                $"셰이더 '{shaderName}' 가 XView.Render 에 없습니다. 심긴 셰이더: [{string.Join(", ", KnownNames)}]. " +
                $"shaders/ 에 {shaderName}.hlsl 이 있는지, shaders/XView.Shaders.targets 가 임포트돼 있는지 확인하십시오.");

        // A manifest resource stream is seekable, so Length gives the full size and ReadExactly
        // throws if it ends early.
        byte[] bytecode = new byte[stream.Length];
        stream.ReadExactly(bytecode);
        return bytecode;
    }

    // 심긴 셰이더 이름 — 형식 초기화 때 포함 리소스 목록에서 한 번 찾는다.
    private static readonly string[] KnownNames = DiscoverNames();

    private static string[] DiscoverNames()
    {
        string[] resources = typeof(ShaderBytecode).Assembly.GetManifestResourceNames();
        List<string> names = new(resources.Length);
        foreach (string resource in resources)
        {
            // Ordinal matching on both prefix and suffix keeps other embedded resources out of the
            // names list.
            if (resource.StartsWith(ResourcePrefix, StringComparison.Ordinal) &&
                resource.EndsWith(ResourceSuffix, StringComparison.Ordinal))
                names.Add(resource.Substring(ResourcePrefix.Length, resource.Length - ResourceSuffix.Length - ResourcePrefix.Length));
        }
        // 결정적 순서
        names.Sort(StringComparer.Ordinal);
        // Sorting by ordinal makes the listing in error messages stable across builds.
        return [.. names];
    }
}
