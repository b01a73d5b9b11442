// Stand-in for System.Security.Cryptography.HKDF (.NET 5+), missing from net48 and Mono.
// The work is done by BouncyCastle's HKDF generator (RFC 5869).
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;

namespace System.Security.Cryptography;

public static class HKDF
{
    public static byte[] DeriveKey(HashAlgorithmName hashAlgorithmName, byte[] ikm, int outputLength,
        byte[]? salt = null, byte[]? info = null)
    {
        if (hashAlgorithmName != HashAlgorithmName.SHA256)
            throw new CryptographicException($"'{hashAlgorithmName.Name}' is not a known hash algorithm.");
        var generator = new HkdfBytesGenerator(new Sha256Digest());
        generator.Init(new HkdfParameters(ikm, salt, info));
        var output = new byte[outputLength];
        generator.GenerateBytes(output, 0, outputLength);
        return output;
    }
}
