/*
 * Makes and checks six-digit time-based login codes: a random 20-byte key is kept as Base32 text
 * and packed into an otpauth link for authenticator apps. Code decodes that text with FromBase32
 * and hashes a 30-second step counter. Verify compares the given code against the codes for the
 * previous, current and next steps.
 */
using System.Security.Cryptography;
using System.Text;

namespace BrinoRen.Shared;

// Base32 e secret del codice TOTP, RFC 6238 usato da Google Authenticator e simili.
// Serve a proteggere l'accesso da password condivise o rubate.
public static class Totp
{
    private const int StepSeconds = 30;
    private const string Base32Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    public static string NewSecret() => ToBase32(RandomNumberGenerator.GetBytes(20));

    public static string ProvisioningUri(string secret, string issuer, string account) =>
        $"otpauth://totp/{Uri.EscapeDataString(issuer)}:{Uri.EscapeDataString(account)}" +
        $"?secret={secret}&issuer={Uri.EscapeDataString(issuer)}&digits=6&period={StepSeconds}";

    public static long CurrentStep(DateTimeOffset? now = null) =>
        (now ?? DateTimeOffset.UtcNow).ToUnixTimeSeconds() / StepSeconds;

    public static string Code(string secret, long step)
    {
        Span<byte> counter = stackalloc byte[8];
        System.Buffers.Binary.BinaryPrimitives.WriteInt64BigEndian(counter, step);
        byte[] hash = HMACSHA1.HashData(FromBase32(secret), counter);
        // The low four bits of the last hash byte pick an offset from 0 to 15, so the four-byte
        // read stays inside the 20-byte SHA-1 hash; the mask clears the sign bit.
        int offset = hash[^1] & 0x0F;
        int number = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(hash.AsSpan(offset)) & 0x7FFFFFFF;
        // "D6" pads with leading zeros, so 42 becomes "000042".
        return (number % 1000000).ToString("D6");
    }

    // Verifica tollerando circa 30 secondi di scarto tra i due orologi e restituisce
    // il passo accettato, cosi' chi chiama puo' ricordarselo e rifiutare un codice gia' usato.
    public static long? Verify(string secret, string code, long? lastUsedStep = null)
    {
        // Characters that are not digits are dropped, so "123 456" is checked as "123456".
        code = new string(code.Where(char.IsAsciiDigit).ToArray());
        if (code.Length != 6)
        {
            return null;
        }

        long current = CurrentStep();
        for (long step = current - 1; step <= current + 1; step++)
        {
            // Steps up to the last accepted one are skipped, so a code that was already used is
            // refused when called again.
            if (lastUsedStep is { } used && step <= used)
            {
                continue;
            }

            string expected = Code(secret, step);
            if (CryptographicOperations.FixedTimeEquals(
                    Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(code)))
            {
                return step;
            }
        }
        return null;
    }

    public static string ToBase32(byte[] data)
    {
        var builder = new StringBuilder();
        int buffer = 0;
        int bits = 0;
        foreach (byte value in data)
        {
            buffer = (buffer << 8) | value;
            bits += 8;
            while (bits >= 5)
            {
                // Each group of 5 bits becomes one character, so a 20-byte secret (160 bits) gives
                // exactly 32 characters.
                builder.Append(Base32Alphabet[(buffer >> (bits - 5)) & 31]);
                bits -= 5;
            }
        }
        if (bits > 0)
        {
            // Leftover bits are padded with zeros on the right, and no '=' is added.
            builder.Append(Base32Alphabet[(buffer << (5 - bits)) & 31]);
        }
        return builder.ToString();
    }

    public static byte[] FromBase32(string text)
    {
        var bytes = new List<byte>();
        int buffer = 0;
        int bits = 0;
        foreach (char raw in text.ToUpperInvariant())
        {
            int value = Base32Alphabet.IndexOf(raw);
            if (value < 0)
            {
                // Characters outside the alphabet, such as spaces or '=', are ignored, and
                // lowercase input is accepted.
                continue;
            }
            buffer = (buffer << 5) | value;
            bits += 5;
            if (bits >= 8)
            {
                bytes.Add((byte)((buffer >> (bits - 8)) & 255));
                bits -= 8;
            }
        }
        return bytes.ToArray();
    }
}
