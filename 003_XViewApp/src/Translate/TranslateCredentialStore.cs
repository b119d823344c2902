namespace XView.App.Translate;

/// <summary>번역 서버 API 키. Windows 자격 증명 관리자에 둔다.</summary>
internal static class TranslateCredentialStore
{
    private const string Resource = "XView.Translate.ApiKey";

    internal static string Read() => CredentialVault.Read(Resource);

    internal static bool Save(string key, out string? error) => CredentialVault.Save(Resource, key, out error);
}
