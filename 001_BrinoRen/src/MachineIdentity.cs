using System.Security.Cryptography;
using System.Text;

namespace BrinoRen;

/// <summary>Which account on which PC this process runs as.</summary>
internal static class MachineIdentity
{
    /// <summary>
    /// Stable for one user on one machine, different for another account or PC: a hash of the
    /// machine name, the account's domain and its user name.
    /// </summary>
    public static string UserTag { get; } = Compute();

    private static string Compute()
    {
        using var sha = SHA256.Create();
        return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(
            $"{Environment.MachineName}\n{Environment.UserDomainName}\n{Environment.UserName}".ToUpperInvariant())));
    }
}
