using System.Security.Cryptography;
using BrinoRen.Shared;
using Xunit;

namespace BrinoRen.Tests;

public sealed class TotpTests
{
    // RFC 6238 appendix B, SHA-1 secret "12345678901234567890"; six digits are the last six of eight.
    [Theory]
    [InlineData(59, "287082")]
    [InlineData(1111111109, "081804")]
    [InlineData(1111111111, "050471")]
    [InlineData(1234567890, "005924")]
    [InlineData(2000000000, "279037")]
    [InlineData(20000000000, "353130")]
    public void MatchesRfc6238(long unixSeconds, string expected)
    {
        // The RFC secret is given as ASCII bytes; Code takes it in base32.
        var secret = Totp.ToBase32("12345678901234567890"u8.ToArray());
        // These codes come out only with the RFC's 30-second step; for example, 59 s is step 1.
        Assert.Equal(expected, Totp.Code(secret, Totp.CurrentStep(DateTimeOffset.FromUnixTimeSeconds(unixSeconds))));
    }

    [Fact]
    public void AcceptsCurrentCodeOnceAndRefusesReplay()
    {
        var secret = Totp.NewSecret();
        var code = Totp.Code(secret, Totp.CurrentStep());
        // The space inside the code is ignored. The accepted step comes back so that it can be
        // passed as the last used one.
        var step = Totp.Verify(secret, code.Insert(3, " "));
        Assert.NotNull(step);
        // Passing the step just accepted refuses the same code a second time.
        Assert.Null(Totp.Verify(secret, code, step));
        // Choosing between the two strings guarantees that the wrong code differs from the right
        // one.
        Assert.Null(Totp.Verify(secret, code == "000000" ? "111111" : "000000"));
    }
}

public sealed class UnattendedAuthTests
{
    [Theory]
    [InlineData("short1A!")]            // under 12 characters
    [InlineData("aaaaaaaaaaab")]        // too few distinct characters
    [InlineData("739164285017362")]     // digits only, under 16
    [InlineData("MyQWERTYisGreat7")]    // a common sequence, any case
    public void RefusesWeakPasswords(string password) => Assert.NotNull(UnattendedAuth.PasswordWeakness(password));

    [Fact]
    public void AcceptsStrongPassword() => Assert.Null(UnattendedAuth.PasswordWeakness("Tramonto-Viola-42"));

    [Fact]
    public void ProofIsBoundToItsChannel()
    {
        // PBKDF2-HMAC-SHA256("password", "salt", 100000) and the HMAC proof, computed by Python's hashlib/hmac.
        var key = UnattendedAuth.DeriveKey("password", "salt"u8.ToArray(), UnattendedAuth.MinIterations);
        Assert.Equal("0394A2EDE332C9A13EB82E9B24631604C31DF978B4E2F0FBD2C549944F9D79A5", Convert.ToHexString(key));
        // The binding is the bytes 0 to 31; the proof must depend on every one of them.
        var binding = Enumerable.Range(0, 32).Select(i => (byte)i).ToArray();
        var proof = UnattendedAuth.ComputeProof(key, binding);
        Assert.Equal("B128857E0FE3AD995B0B7637660F13D82C5460E7A9CA5F088458B6D9F0F41410", Convert.ToHexString(proof));

        Assert.True(UnattendedAuth.VerifyProof(key, binding, proof));
        var otherBinding = (byte[])binding.Clone();
        // Flipping a single bit of the binding must already break the proof.
        otherBinding[0] ^= 1;
        Assert.False(UnattendedAuth.VerifyProof(key, otherBinding, proof));
        Assert.False(UnattendedAuth.VerifyProof(new byte[32], binding, proof));
        // One iteration below MinIterations makes derivation throw instead of returning a key.
        Assert.Throws<InvalidDataException>(() => UnattendedAuth.DeriveKey("password", [1], UnattendedAuth.MinIterations - 1));
    }
}

public sealed class UpdateSignatureTests
{
    // Key and P1363 signature made with Python's cryptography package over Payload(...) below.
    private const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEyPhLrR4NuInWiRJ7d9d3N7OVr0BTpB42MhLEQ3lvegSToNekGtz+AX8voJXSMgujpI9QUWJfoUsKcg7SYQkeKw==";
    private const string Signature = "sYg5npITt80qM4Tw80EUguzt4+qXwPR6SxSkf4HcjYXiniyDmQuPcB08HdZzHac6DAvtYXos8d9KoK/ZgUhJgA==";

    /// <summary>
    /// Only the version varies, so any changed field must fail against the one fixed signature.
    /// </summary>
    private static byte[] Payload(string version) => UpdateSignature.Payload(
        version, "https://example.com/r", "Fixes", "https://example.com/setup.exe", string.Concat(Enumerable.Repeat("ab", 32)));

    [Fact]
    public void VerifiesGoodPayloadAndRefusesChangedOne()
    {
        Assert.True(UpdateSignature.Verify(PublicKey, Payload("2.0.1"), Signature));
        Assert.False(UpdateSignature.Verify(PublicKey, Payload("2.0.2"), Signature));
        // An empty signature gives false rather than an exception.
        Assert.False(UpdateSignature.Verify(PublicKey, Payload("2.0.1"), ""));
        // A key that does not parse gives false as well.
        Assert.False(UpdateSignature.Verify("AAAA", Payload("2.0.1"), Signature));
    }

    [Fact]
    public void SignsWhatVerifyAccepts()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // SubjectPublicKeyInfo in base64 is the same form as the PublicKey constant.
        var publicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
        var signature = UpdateSignature.Sign(key, Payload("3.0"));
        Assert.True(UpdateSignature.Verify(publicKey, Payload("3.0"), signature));
        Assert.False(UpdateSignature.Verify(publicKey, Payload("3.1"), signature));
    }
}
