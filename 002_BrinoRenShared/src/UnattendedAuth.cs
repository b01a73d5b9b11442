using System.Security.Cryptography;
using System.Text;
using System.Buffers.Binary;

namespace BrinoRen.Shared;

// Autenticazione per l'accesso non presidiato.
// La password non viene conservata: se ne deriva una chiave con PBKDF2-SHA256 e un salt casuale.
// Al login il viewer dimostra di conoscere la chiave con un HMAC legato al canale
// (channel binding), cosi' il proof non si puo' riusare su un'altra connessione.
public static class UnattendedAuth
{
    /// <summary>
    /// Stored iteration counts must stay inside MinIterations..MaxIterations or DeriveKey throws.
    /// </summary>
    public const int DefaultIterations = 600_000;
    public const int MinIterations = 100_000;
    public const int MaxIterations = 5_000_000;
    public const int MinPasswordLength = 12;
    private const int KeyLength = 32;

    // Password che non passano il primo colpo di spugna dei dizionari: corte, oppure
    // fatte di una sola cosa ripetuta o di una sequenza esatta. Sono nella lista di coda
    // dei piu' diffusi tentativi da botnet; meglio fermare il cliente mentre sceglie.
    private static readonly string[] WeakSequences =
    [
        "123456", "234567", "345678", "456789", "987654",
        "abcdef", "qwerty", "asdfgh",
        "password", "brinoren", "admin", "iloveyou"
    ];

    // Motivo per cui la password e' debole, null se va bene.
    public static string? PasswordWeakness(string password)
    {
        if (password.Length < MinPasswordLength)
        {
            return $"La password deve avere almeno {MinPasswordLength} caratteri.";
        }
        // Fewer than six distinct characters fails even for long passwords, such as
        // "aaaaaaaaaaab".
        if (password.Distinct().Count() < 6)
        {
            return "La password ripete troppo gli stessi caratteri: usane di piu' diversi.";
        }
        // All-digit passwords need 16 characters instead of 12.
        if (password.All(char.IsDigit) && password.Length < 16)
        {
            return "Una password di soli numeri deve avere almeno 16 cifre: meglio usare anche lettere.";
        }
        // Matching is case-insensitive and ordinal, so "QWERTY" anywhere inside the password is
        // caught.
        string lower = password.ToLowerInvariant();
        string? sequence = WeakSequences.FirstOrDefault(
            sequence => lower.Contains(sequence, StringComparison.Ordinal));
        return sequence is null
            ? null
            : "La password contiene \"" + sequence + "\", una sequenza tra le prime che vengono provate: scegline una diversa.";
    }

    public static byte[] NewSalt() => RandomNumberGenerator.GetBytes(16);

    public static byte[] DeriveKey(string password, byte[] salt, int iterations)
    {
        // Bounds the cost taken from stored parameters before running PBKDF2.
        if (iterations is < MinIterations or > MaxIterations)
        {
            throw new InvalidDataException("Parametri della password non validi.");
        }
        return Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(password), salt, iterations, HashAlgorithmName.SHA256, KeyLength);
    }

    // Il proof lega al canale la prova di conoscere la password, cosi' nessuno,
    // nemmeno il relay, puo' tenere il login per riusarlo altrove.
    public static byte[] ComputeProof(byte[] passwordKey, byte[] channelBinding)
    {
        // The first 16 bytes hold the label, which is exactly 16 ASCII characters; the channel
        // binding follows it.
        var data = new byte[channelBinding.Length + 16];
        Encoding.ASCII.GetBytes("rc-unattended-v1").CopyTo(data, 0);
        channelBinding.CopyTo(data, 16);
        return HMACSHA256.HashData(passwordKey, data);
    }

    public static bool VerifyProof(byte[] storedKey, byte[] channelBinding, byte[] proof)
    {
        byte[] expected = ComputeProof(storedKey, channelBinding);
        // The length check comes first because FixedTimeEquals returns false on different lengths
        // anyway, and this keeps the intent explicit.
        return proof.Length == expected.Length
            && CryptographicOperations.FixedTimeEquals(expected, proof);
    }
}
