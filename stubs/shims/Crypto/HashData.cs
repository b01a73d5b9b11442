// Stand-in for the one-shot HMACSHA1.HashData / HMACSHA256.HashData (.NET 6+) and
// Rfc2898DeriveBytes.Pbkdf2 (.NET 6+), missing from net48. HMAC uses the framework's own classes
// (they work under Mono); PBKDF2 is done by BouncyCastle.
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;

namespace System.Security.Cryptography;

public static class HMACSHA1Shims
{
    extension(HMACSHA1)
    {
        public static byte[] HashData(ReadOnlySpan<byte> key, ReadOnlySpan<byte> source)
        {
            using var hmac = new HMACSHA1(key.ToArray());
            return hmac.ComputeHash(source.ToArray());
        }
    }
}

public static class HMACSHA256Shims
{
    extension(HMACSHA256)
    {
        public static byte[] HashData(ReadOnlySpan<byte> key, ReadOnlySpan<byte> source)
        {
            using var hmac = new HMACSHA256(key.ToArray());
            return hmac.ComputeHash(source.ToArray());
        }
    }
}

public static class Rfc2898DeriveBytesShims
{
    extension(Rfc2898DeriveBytes)
    {
        public static byte[] Pbkdf2(byte[] password, byte[] salt, int iterations, HashAlgorithmName hashAlgorithm, int outputLength)
        {
            if (hashAlgorithm != HashAlgorithmName.SHA256)
                throw new CryptographicException($"'{hashAlgorithm.Name}' is not a known hash algorithm.");
            if (iterations <= 0) throw new ArgumentOutOfRangeException(nameof(iterations));
            var generator = new Pkcs5S2ParametersGenerator(new Sha256Digest());
            generator.Init(password, salt, iterations);
            return ((KeyParameter)generator.GenerateDerivedMacParameters(outputLength * 8)).GetKey();
        }
    }
}
