using System.Security.Cryptography;

namespace BrinoRen.Remote;

/// <summary>
/// The host's proof of identity in an AuthChallenge: its ECDSA P-256 public key (SPKI, base64) and a
/// signature (IEEE P1363, base64) over the channel binding, so a key seen once cannot be replayed on
/// another connection.
/// </summary>
internal static class HostIdentityProof
{
    /// <summary>True when <paramref name="signature"/> is the host key's signature of the binding;
    /// malformed keys or signatures are simply false.</summary>
    public static bool Verify(string hostKey, string? signature, byte[] binding)
    {
        if (string.IsNullOrEmpty(signature) || binding.Length == 0) return false;
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(hostKey), out _);
            return ecdsa.VerifyData(binding, Convert.FromBase64String(signature), HashAlgorithmName.SHA256);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>The host side: base64 signature of the binding with the machine's key.</summary>
    public static string Sign(ECDsa key, byte[] binding)
        => Convert.ToBase64String(key.SignData(binding, HashAlgorithmName.SHA256));

    /// <summary>Short form of a key for people to compare: the first 8 bytes of its SHA-256, in hex
    /// groups of four, e.g. "3F2A 91C0 77DE 0B45".</summary>
    public static string Fingerprint(string hostKey)
    {
        byte[] bytes;
        try { bytes = Convert.FromBase64String(hostKey); }
        catch (FormatException) { bytes = System.Text.Encoding.UTF8.GetBytes(hostKey); }
        var hex = Convert.ToHexString(SHA256.HashData(bytes), 0, 8);
        return string.Join(" ", Enumerable.Range(0, 4).Select(i => hex.Substring(i * 4, 4)));
    }
}
