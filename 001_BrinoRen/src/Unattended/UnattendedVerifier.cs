// For HostAgent: `UnattendedVerifier? UnattendedVerifier.TryCreate()` - null when this machine has no
// unattended setup (or its secrets cannot be read); otherwise an IUnattendedVerifier over MachineConfig.
using System.Security.Cryptography;
using BrinoRen.Remote;
using BrinoRen.Shared;

namespace BrinoRen.Unattended;

/// <summary>
/// Checks a viewer's unattended login against the machine's setup: the password proof bound to the
/// channel, the TOTP code (each code once), and a growing wait per caller after failures. The
/// failure and replay state is process-wide, so a new verifier per session does not reset it.
/// </summary>
internal sealed class UnattendedVerifier : IUnattendedVerifier
{
    /// <summary>After n failures in a row a caller waits 2^n seconds, at most this long.</summary>
    private static readonly TimeSpan MaxRetryDelay = TimeSpan.FromMinutes(5);

    private static readonly object Gate = new();
    private static readonly Dictionary<string, (int Failures, DateTime RetryAt)> FailuresByCaller = new(StringComparer.Ordinal);
    /// <summary>The last accepted TOTP step per secret, so a code cannot be used twice.</summary>
    private static readonly Dictionary<string, long> LastTotpStep = new(StringComparer.Ordinal);

    private readonly MachineConfig.PublicData _config;
    private readonly MachineConfig.Secrets _secrets;

    internal UnattendedVerifier(MachineConfig.PublicData config, MachineConfig.Secrets secrets)
    {
        _config = config;
        _secrets = secrets;
    }

    /// <summary>The verifier for this machine's setup, or null when unattended access is not set up.</summary>
    public static UnattendedVerifier? TryCreate()
    {
        MachineConfig.PublicData? config = MachineConfig.Load();
        if (config is not { UnattendedEnabled: true })
        {
            return null;
        }

        try
        {
            MachineConfig.Secrets? secrets = MachineConfig.LoadSecrets();
            return secrets is null ? null : new UnattendedVerifier(config, secrets);
        }
        catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException)
        {
            CrashLog.Write("Unattended secrets could not be read: " + ex.Message);
            return null;
        }
    }

    public bool IsEnabled => _config.UnattendedEnabled && _secrets.PasswordKey.Length > 0;

    public bool RequiresTotp => !string.IsNullOrEmpty(_secrets.TotpSecret);

    /// <summary>The password parameters and the host's signature over the channel binding.</summary>
    public AuthChallengeMessage CreateChallenge(byte[] controllerNonce)
    {
        var challenge = new AuthChallengeMessage
        {
            Salt = Convert.ToBase64String(_secrets.PasswordSalt),
            Iterations = _secrets.PasswordIterations,
        };
        if (_secrets.HostPrivateKey.Length == 96)
        {
            using ECDsa key = ImportHostKey(_secrets.HostPrivateKey);
            challenge.HostKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
            challenge.HostSignature = HostIdentityProof.Sign(key, controllerNonce);
        }

        return challenge;
    }

    public bool VerifySignature(string verifiedCaller, byte[] nonce, byte[] proof)
    {
        return Record(verifiedCaller, UnattendedAuth.VerifyProof(_secrets.PasswordKey, nonce, proof));
    }

    public bool VerifyTotpCode(string verifiedCaller, string code)
    {
        if (!RequiresTotp)
        {
            return Record(verifiedCaller, false);
        }

        lock (Gate)
        {
            long? step = Totp.Verify(_secrets.TotpSecret, code, LastTotpStep.TryGetValue(_secrets.TotpSecret, out long used) ? used : null);
            if (step is { } accepted)
            {
                LastTotpStep[_secrets.TotpSecret] = accepted;
            }

            return Record(verifiedCaller, step.HasValue);
        }
    }

    public bool TryGetRetryDelay(string verifiedCaller, out TimeSpan remaining)
    {
        lock (Gate)
        {
            remaining = FailuresByCaller.TryGetValue(verifiedCaller ?? "", out var entry) ? entry.RetryAt - DateTime.UtcNow : TimeSpan.Zero;
            return remaining > TimeSpan.Zero;
        }
    }

    /// <summary>A success clears the caller's failures; a failure doubles its wait.</summary>
    private static bool Record(string? caller, bool success)
    {
        caller ??= "";
        lock (Gate)
        {
            if (success)
            {
                FailuresByCaller.Remove(caller);
                return true;
            }

            int failures = (FailuresByCaller.TryGetValue(caller, out var entry) ? entry.Failures : 0) + 1;
            TimeSpan delay = TimeSpan.FromSeconds(Math.Min(Math.Pow(2, failures), MaxRetryDelay.TotalSeconds));
            FailuresByCaller[caller] = (failures, DateTime.UtcNow + delay);
            return false;
        }
    }

    /// <summary>A new P-256 host key as stored in <see cref="MachineConfig.Secrets.HostPrivateKey"/>, with its SPKI base64.</summary>
    internal static (byte[] PrivateKey, string PublicKey) NewHostKey()
    {
        using ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        ECParameters parameters = key.ExportParameters(includePrivateParameters: true);
        return ([.. parameters.D!, .. parameters.Q.X!, .. parameters.Q.Y!], Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()));
    }

    private static ECDsa ImportHostKey(byte[] stored)
    {
        ECDsa key = ECDsa.Create();
        key.ImportParameters(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            D = stored[..32],
            Q = new ECPoint { X = stored[32..64], Y = stored[64..96] },
        });
        return key;
    }
}
