// Stand-in for System.Security.Cryptography.ECDsa and ECDiffieHellman: under Mono their Create()
// methods throw NotImplementedException, and net48 lacks the SPKI import/export and
// DeriveRawSecretAgreement members. These classes derive from the framework types and live in
// namespace BrinoRen, so in BrinoRen.* code the plain names ECDsa/ECDiffieHellman bind to them ahead
// of the System.Security.Cryptography using. Keys and math are BouncyCastle's (named curves, e.g. P-256).
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.X509;
using BigInteger = Org.BouncyCastle.Math.BigInteger;

namespace BrinoRen;

public sealed class ECDsa : System.Security.Cryptography.ECDsa
{
    private EcKey? _key;

    public static new ECDsa Create() => new();

    public static new ECDsa Create(ECCurve curve)
    {
        var ecdsa = new ECDsa();
        ecdsa.GenerateKey(curve);
        return ecdsa;
    }

    /// <summary>
    /// An instance from Create() with no key throws on use, unlike .NET, which makes a key when
    /// first needed.
    /// </summary>
    private EcKey Key => _key ?? throw new CryptographicException("No key has been set.");

    public override void GenerateKey(ECCurve curve) => _key = EcKey.Generate(curve);
    public override ECParameters ExportParameters(bool includePrivateParameters) => Key.Export(includePrivateParameters);
    public override void ImportParameters(ECParameters parameters) => _key = EcKey.Import(parameters);
    public byte[] ExportSubjectPublicKeyInfo() => Key.ExportSpki();

    public void ImportSubjectPublicKeyInfo(ReadOnlySpan<byte> source, out int bytesRead)
    {
        _key = EcKey.ImportSpki(source);
        // Reports the whole span as read, unlike .NET, which reports only the bytes of the one DER
        // value and allows trailing data.
        bytesRead = source.Length;
    }

    // IEEE P1363 format (r || s, each the size of the field), the .NET default.
    public override byte[] SignHash(byte[] hash)
    {
        var signer = new ECDsaSigner();
        signer.Init(true, new ParametersWithRandom(Key.Private ?? throw new CryptographicException("The key has no private part."), new SecureRandom()));
        var rs = signer.GenerateSignature(hash);
        return [.. Key.Fixed(rs[0]), .. Key.Fixed(rs[1])];
    }

    public override bool VerifyHash(byte[] hash, byte[] signature)
    {
        var half = Key.FieldBytes;
        if (signature.Length != 2 * half) return false;
        var signer = new ECDsaSigner();
        signer.Init(false, Key.Public);
        return signer.VerifySignature(hash, new BigInteger(1, signature, 0, half), new BigInteger(1, signature, half, half));
    }

    protected override byte[] HashData(byte[] data, int offset, int count, HashAlgorithmName hashAlgorithm)
        => CryptographicOperations.HashData(hashAlgorithm, data.AsSpan(offset, count));

    protected override byte[] HashData(Stream data, HashAlgorithmName hashAlgorithm)
        => CryptographicOperations.HashData(hashAlgorithm, data);
}

/// <summary>
/// ImportParameters and ExportParameters are not overridden, so the base class throws
/// NotSupportedException, unlike the instances .NET creates.
/// </summary>
public sealed class ECDiffieHellman : System.Security.Cryptography.ECDiffieHellman
{
    private EcKey? _key;

    public static new ECDiffieHellman Create() => new();

    public static new ECDiffieHellman Create(ECCurve curve)
    {
        var ecdh = new ECDiffieHellman();
        ecdh.GenerateKey(curve);
        return ecdh;
    }

    private EcKey Key => _key ?? throw new CryptographicException("No key has been set.");

    public override void GenerateKey(ECCurve curve) => _key = EcKey.Generate(curve);
    public override ECDiffieHellmanPublicKey PublicKey => new EcdhPublicKey(Key.ExportSpki());

    public void ImportSubjectPublicKeyInfo(ReadOnlySpan<byte> source, out int bytesRead)
    {
        _key = EcKey.ImportSpki(source);
        bytesRead = source.Length;
    }

    // The shared point's X coordinate, unhashed.
    public byte[] DeriveRawSecretAgreement(ECDiffieHellmanPublicKey otherPartyPublicKey)
    {
        var other = EcKey.ImportSpki(otherPartyPublicKey.ToByteArray()).Public;
        if (!other.Parameters.Equals(Key.Public.Parameters))
            throw new ArgumentException("The keys are from different curves.", nameof(otherPartyPublicKey));
        var agreement = new ECDHBasicAgreement();
        agreement.Init(Key.Private ?? throw new CryptographicException("The key has no private part."));
        return Key.Fixed(agreement.CalculateAgreement(other));
    }

    // What .NET's ECDiffieHellmanCng does by default: SHA-256 of the raw secret.
    public override byte[] DeriveKeyMaterial(ECDiffieHellmanPublicKey otherPartyPublicKey)
        => CryptographicOperations.HashData(HashAlgorithmName.SHA256, DeriveRawSecretAgreement(otherPartyPublicKey));

    // The key blob is the SPKI.
    private sealed class EcdhPublicKey(byte[] spki) : ECDiffieHellmanPublicKey(spki)
    {
        public override string ToXmlString() => throw new PlatformNotSupportedException();
    }
}

public static class ECDiffieHellmanPublicKeyShims
{
    extension(ECDiffieHellmanPublicKey key)
    {
        public byte[] ExportSubjectPublicKeyInfo() => key.ToByteArray();
    }
}

internal sealed class EcKey(ECPublicKeyParameters publicKey, ECPrivateKeyParameters? privateKey)
{
    public ECPublicKeyParameters Public => publicKey;
    public ECPrivateKeyParameters? Private => privateKey;
    public int FieldBytes => (publicKey.Parameters.Curve.FieldSize + 7) / 8;

    public byte[] Fixed(BigInteger value) => BigIntegers.AsUnsignedByteArray(FieldBytes, value);

    public static EcKey Generate(ECCurve curve)
    {
        var generator = new ECKeyPairGenerator();
        generator.Init(new ECKeyGenerationParameters(Domain(curve), new SecureRandom()));
        var pair = generator.GenerateKeyPair();
        return new EcKey((ECPublicKeyParameters)pair.Public, (ECPrivateKeyParameters)pair.Private);
    }

    public static EcKey ImportSpki(ReadOnlySpan<byte> spki)
    {
        try
        {
            return new EcKey((ECPublicKeyParameters)PublicKeyFactory.CreateKey(spki.ToArray()), null);
        }
        catch (Exception ex) when (ex is not CryptographicException)
        {
            throw new CryptographicException("The public key is not a valid EC SubjectPublicKeyInfo.", ex);
        }
    }

    public byte[] ExportSpki() => SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(publicKey).GetDerEncoded();

    public ECParameters Export(bool includePrivate)
    {
        var q = publicKey.Q.Normalize();
        return new ECParameters
        {
            Curve = ECCurve.CreateFromValue(((ECNamedDomainParameters)publicKey.Parameters).Name.Id),
            Q = new System.Security.Cryptography.ECPoint { X = Fixed(q.AffineXCoord.ToBigInteger()), Y = Fixed(q.AffineYCoord.ToBigInteger()) },
            D = includePrivate ? Fixed((privateKey ?? throw new CryptographicException("The key has no private part.")).D) : null,
        };
    }

    public static EcKey Import(ECParameters parameters)
    {
        var domain = Domain(parameters.Curve);
        try
        {
            var q = domain.ValidatePublicPoint(domain.Curve.CreatePoint(new BigInteger(1, parameters.Q.X), new BigInteger(1, parameters.Q.Y)));
            var d = parameters.D is null ? null : new ECPrivateKeyParameters(new BigInteger(1, parameters.D), domain);
            return new EcKey(new ECPublicKeyParameters(q, domain), d);
        }
        catch (Exception ex) when (ex is not CryptographicException)
        {
            throw new CryptographicException("The EC parameters are not valid.", ex);
        }
    }

    private static ECNamedDomainParameters Domain(ECCurve curve)
    {
        var oid = curve.IsNamed ? curve.Oid?.Value : null;
        var x9 = oid is null ? null : ECNamedCurveTable.GetByOid(new DerObjectIdentifier(oid));
        return x9 is null
            ? throw new PlatformNotSupportedException("Only named curves are supported.")
            : new ECNamedDomainParameters(new DerObjectIdentifier(oid!), x9);
    }
}
