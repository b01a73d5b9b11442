/*
 * Declares the contracts a host session relies on: a verifier for unattended access, a UI for
 * consent and session status, and the refine modes. The verifier handles challenges built from a
 * controller nonce, signature checks, retry delays and TOTP codes. The UI reports online status
 * and the start and end of sessions.
 */
using System.Net.Sockets;
using System.Threading.Channels;
using BrinoRen.Shared;

namespace BrinoRen.Remote;

internal interface IUnattendedVerifier
{
    bool IsEnabled { get; }
    AuthChallengeMessage CreateChallenge(byte[] controllerNonce);
    bool VerifySignature(string verifiedCaller, byte[] nonce, byte[] proof);
    bool TryGetRetryDelay(string verifiedCaller, out TimeSpan remaining);
    bool RequiresTotp { get; }
    bool VerifyTotpCode(string verifiedCaller, string code);
}

/// <summary>
/// Check CanAskConsent before calling AskConsent.
/// </summary>
internal interface IHostUi
{
    bool CanAskConsent { get; }
    Task<bool> AskConsent(string viewerName, string viewerId, string verificationCode, bool idVerified);
    void SetOnlineStatus(bool online, string status);
    void SessionEstablished(string viewerName, string viewerId, Action stop, HostSession session, bool unattended, bool resumed);
    void SessionEnded(string viewerName, string viewerId, string result);
    string LocalUserName { get; }
}

internal enum RefineMode
{
    None = 0,
    /// <summary>
    /// Off shares the value 0 with None, so the two names are interchangeable in comparisons and
    /// casts.
    /// </summary>
    Off = None,
    Jpeg = 1,
    Png = 2
}
