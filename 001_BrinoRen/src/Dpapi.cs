using System.Security.Cryptography;
using System.Text;

namespace BrinoRen;

/// <summary>
/// Protects secrets for the current Windows account (DPAPI, CurrentUser scope) as base64 text.
/// Null or empty in gives empty out.
/// </summary>
internal static class Dpapi
{
    public static string Protect(string? plain) =>
        string.IsNullOrEmpty(plain)
            ? ""
            : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.CurrentUser));

    /// <summary>A blob this account cannot open (written by another account or PC) reads as empty.</summary>
    public static string Unprotect(string? protectedBase64)
    {
        if (string.IsNullOrEmpty(protectedBase64)) return "";
        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedBase64), null, DataProtectionScope.CurrentUser));
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            return "";
        }
    }
}
