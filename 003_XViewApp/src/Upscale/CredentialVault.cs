using Windows.Security.Credentials;

namespace XView.App;

/// <summary>
/// API keys kept in the user's Windows Credential Manager (PasswordVault), one entry per
/// resource, never in the settings file.
/// </summary>
internal static class CredentialVault
{
    private const string UserName = "XView";

    /// <summary>"" when nothing is stored or the vault cannot be read.</summary>
    internal static string Read(string resource)
    {
        try
        {
            var credential = new PasswordVault().Retrieve(resource, UserName);
            credential.RetrievePassword();
            return credential.Password ?? string.Empty;
        }
        catch (Exception)
        {
            // The vault reports a missing entry by throwing (ERROR_NOT_FOUND); there is no
            // separate "exists" query, so any failure reads as no key.
            return string.Empty;
        }
    }

    /// <summary>An empty key removes the entry.</summary>
    internal static bool Save(string resource, string key, out string? error)
    {
        try
        {
            var vault = new PasswordVault();
            if (string.IsNullOrEmpty(key))
            {
                if (Read(resource).Length > 0)
                {
                    vault.Remove(vault.Retrieve(resource, UserName));
                }
            }
            else
            {
                vault.Add(new PasswordCredential(resource, UserName, key));
            }

            error = null;
            return true;
        }
        catch (Exception exception)
        {
            error = exception.Message;
            return false;
        }
    }
}
