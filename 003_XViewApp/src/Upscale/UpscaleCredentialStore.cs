namespace XView.App.Upscale;

/// <summary>업스케일 서버 API 키. Windows 자격 증명 관리자에 둔다.</summary>
internal static class UpscaleCredentialStore
{
    private const string Resource = "XView.Upscale.ApiKey";

    internal static string Read() => CredentialVault.Read(Resource);

    internal static bool Save(string key, out string? error) => CredentialVault.Save(Resource, key, out error);
}

/// <summary>
/// The key seeded once on first use. No key ships in this repository, so the seed is empty and
/// the reader enters their own in the upscale dialog.
/// </summary>
internal static class UpscaleDefaults
{
    internal const string ApiKey = "";
}
