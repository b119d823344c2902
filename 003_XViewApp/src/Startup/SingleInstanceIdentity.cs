using System.Security.Cryptography;
using System.Text;

namespace XView.App.Startup;

/// <summary>
/// 한 사용자의 한 로그온 세션 안에서만 겹치는 이름들. 다른 사용자의 XView 와는 서로 보지 못한다.
/// </summary>
internal sealed record SingleInstanceIdentity(string MutexName, string PipeName)
{
    internal static SingleInstanceIdentity ForCurrentUser()
    {
        // The user name is hashed so the names stay short and free of characters a pipe or mutex
        // name cannot hold; "Local\" keeps the mutex inside this logon session.
        string user = $"{Environment.UserDomainName}\\{Environment.UserName}";
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(user)), 0, 8);
        return new SingleInstanceIdentity($@"Local\XView-{hash}", $"XView-{hash}-activate");
    }
}
