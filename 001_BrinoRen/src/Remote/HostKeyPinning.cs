using System;
using BrinoRen.Shared;
using Localization;

namespace BrinoRen.Remote;

/// <summary>
/// Which host-key state <see cref="HostKeyPinning.Evaluate"/> reports.
/// </summary>
internal enum HostKeyStatus
{
    /// <summary>Host key checked out and no pin was stored.</summary>
    FirstUse,

    /// <summary>Host key verified and matches the stored pin.</summary>
    Trusted,

    /// <summary>Host key failed the proof-of-possession.</summary>
    Invalid,

    /// <summary>Host key differs from the pinned one.</summary>
    Changed,

    /// <summary>Host does not advertise a key although one is pinned.</summary>
    Missing,

    /// <summary>Host does not advertise a key and none is pinned.</summary>
    NotSupported
}

/// <summary>
/// Client-side host identity pinning: evaluates the host key and produces the dialog text.
/// </summary>
internal static class HostKeyPinning
{
    /// <summary>Decides the state of a host greeting against the pinned key, without opening the pin file (no side effect).</summary>
    public static HostKeyStatus Evaluate(string? pinnedKey, AuthChallengeMessage auth, byte[] clientSessionBytes)
    {
        // An absent key is checked before verification, so a host that drops its key yields
        // Missing when a pin exists rather than Invalid.
        if (string.IsNullOrEmpty(auth.HostKey))
        {
            return string.IsNullOrEmpty(pinnedKey) ? HostKeyStatus.NotSupported : HostKeyStatus.Missing;
        }
        // The signature is verified before any pin comparison, so a forged key is reported as
        // Invalid even when it equals the pinned one.
        if (!HostIdentityProof.Verify(auth.HostKey!, auth.HostSignature, clientSessionBytes))
        {
            return HostKeyStatus.Invalid;
        }
        if (string.IsNullOrEmpty(pinnedKey))
        {
            return HostKeyStatus.FirstUse;
        }
        // Ordinal comparison: any difference in the key string, including case, counts as Changed.
        return string.Equals(pinnedKey, auth.HostKey, StringComparison.Ordinal) ? HostKeyStatus.Trusted : HostKeyStatus.Changed;
    }

    /// <summary>Same as <see cref="Evaluate"/>; a channel without a binding verifies nothing.</summary>
    public static HostKeyStatus Classify(string? pinnedKey, AuthChallengeMessage auth, byte[]? binding) => Evaluate(pinnedKey, auth, binding ?? []);

    /// <summary>Same as <see cref="DescribeForDialog"/>.</summary>
    public static string Explain(HostKeyStatus status, string address, string? newKey, string? pinnedKey) => DescribeForDialog(status, address, newKey, pinnedKey);

    /// <summary>Dialog text for a status.</summary>
    public static string DescribeForDialog(HostKeyStatus status, string address, string? newKey, string? pinnedKey)
    {
        // Every status other than Missing, including FirstUse and Invalid, gets the changed-key
        // heading.
        string head = status == HostKeyStatus.Missing
            ? Strings.C("pin.missing", address)
            : Strings.C("pin.changed", address);
        // Fingerprints are shown only for Changed and only when both keys are present; otherwise
        // nothing is inserted.
        string fingerprints = status == HostKeyStatus.Changed && newKey is not null && pinnedKey is not null
            ? '\n' + Strings.C("pin.fp", HostIdentityProof.Fingerprint(pinnedKey), HostIdentityProof.Fingerprint(newKey))
            : string.Empty;
        return head + fingerprints + Strings.C("pin.ask");
    }
}
