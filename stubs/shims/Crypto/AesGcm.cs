// Stand-in for System.Security.Cryptography.AesGcm (.NET Core 3.0+), missing from net48 and Mono.
// The work is done by BouncyCastle's GCM mode over AES.
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace System.Security.Cryptography;

public sealed class AesGcm : IDisposable
{
    private readonly byte[] _key;
    private readonly int _tagSize;

    public AesGcm(byte[] key, int tagSizeInBytes)
    {
        // A null key fails here with NullReferenceException, unlike .NET, which throws
        // ArgumentNullException.
        if (key.Length is not (16 or 24 or 32)) throw new CryptographicException("Specified key is not a valid size for this algorithm.");
        if (tagSizeInBytes is < 12 or > 16) throw new ArgumentException("Specified tag size is not valid.", nameof(tagSizeInBytes));
        _key = (byte[])key.Clone();
        _tagSize = tagSizeInBytes;
    }

    public void Encrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> plaintext, Span<byte> ciphertext, Span<byte> tag,
        ReadOnlySpan<byte> associatedData = default)
    {
        if (ciphertext.Length != plaintext.Length || tag.Length != _tagSize)
            throw new ArgumentException("Plaintext, ciphertext and tag lengths do not match.");
        var output = Run(true, nonce, plaintext.ToArray(), associatedData);
        output.AsSpan(0, plaintext.Length).CopyTo(ciphertext);
        output.AsSpan(plaintext.Length).CopyTo(tag);
    }

    // Throws CryptographicException when the tag does not match; plaintext is then left untouched.
    public void Decrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> tag, Span<byte> plaintext,
        ReadOnlySpan<byte> associatedData = default)
    {
        if (plaintext.Length != ciphertext.Length || tag.Length != _tagSize)
            throw new ArgumentException("Plaintext, ciphertext and tag lengths do not match.");
        var input = new byte[ciphertext.Length + tag.Length];
        ciphertext.CopyTo(input);
        tag.CopyTo(input.AsSpan(ciphertext.Length));
        byte[] output;
        try
        {
            output = Run(false, nonce, input, associatedData);
        }
        catch (InvalidCipherTextException)
        {
            throw new CryptographicException("The computed authentication tag did not match the input authentication tag.");
        }
        output.CopyTo(plaintext);
    }

    private byte[] Run(bool encrypt, ReadOnlySpan<byte> nonce, byte[] input, ReadOnlySpan<byte> associatedData)
    {
        if (nonce.Length != 12) throw new ArgumentException("The specified nonce is not a valid size for this algorithm.", nameof(nonce));
        var cipher = new GcmBlockCipher(new AesEngine());
        cipher.Init(encrypt, new AeadParameters(new KeyParameter(_key), _tagSize * 8, nonce.ToArray(), associatedData.ToArray()));
        var output = new byte[cipher.GetOutputSize(input.Length)];
        var written = cipher.ProcessBytes(input, 0, input.Length, output, 0);
        cipher.DoFinal(output, written);
        return output;
    }

    /// <summary>
    /// After this the instance still runs, unlike .NET, which throws ObjectDisposedException.
    /// </summary>
    public void Dispose() => Array.Clear(_key, 0, _key.Length);
}
