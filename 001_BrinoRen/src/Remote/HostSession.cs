using System.Net.Sockets;
using System.Threading.Channels;
using BrinoRen.Shared;

namespace BrinoRen.Remote;

/// <summary>
/// Each call takes the verified caller's id, so retry delays and code checks are tracked per
/// caller.
/// </summary>
internal interface IUnattendedVerifier
{
    bool IsEnabled { get; }
    AuthChallengeMessage CreateChallenge(byte[] controllerNonce);
    bool VerifySignature(string verifiedCaller, byte[] nonce, byte[] proof);
    /// <summary>
    /// Follows the Try pattern: remaining is meaningful only when this returns true.
    /// </summary>
    bool TryGetRetryDelay(string verifiedCaller, out TimeSpan remaining);
    bool RequiresTotp { get; }
    bool VerifyTotpCode(string verifiedCaller, string code);
}

/// <summary>
/// Check CanAskConsent before calling AskConsentAsync.
/// </summary>
internal interface IHostUi
{
    bool CanAskConsent { get; }
    Task<bool> AskConsentAsync(string remoteId, string fingerprint, string controllerLabel, bool hasNonTcpRoute);
    void ShowNotice(bool loading, string message);
    void PromptForSession(string mode, string transport, Action disconnect, HostSession index, bool vp8, bool hardware);
    void ShowMessage(string text, string instruction, string reason);
    string LocalUserName { get; }
}

/// <summary>
/// Values are set explicitly, so reordering members keeps each number unchanged.
/// </summary>
internal enum RefineMode
{
    None = 0,
    Jpeg = 1,
    Png = 2
}
