using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using BrinoRen.Shared;

namespace BrinoRen.Remote;

/// <summary>Verifies a caller's identity against the relay. Failure is always
/// null and per-connection.</summary>
static class CallerVerification
{
    static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

    /// <summary>Returns the token the relay issues for a verified caller, or null
    /// when the id is invalid, there is no key yet, the relay rejects the
    /// credentials or the relay is down.</summary>
    public static async Task<string?> VerifyAsync(
        string relayServer, string fingerprint, CallerIdentity identity,
        byte[]? channelBinding, CancellationToken cancellationToken)
    {
        if (!RelayProtocol.IsValidRemoteId(identity.Id)
            || string.IsNullOrEmpty(identity.Key))
            return null;

        // Binds the request to this connection's channel.
        var response = await RequestAsync(relayServer, fingerprint, new RelayMessage
        {
            Op = jc.rz.hj(),
            Id = identity.Id,
            Key = identity.Key,
            Machine = identity.MachineTag,
            Binding = RelayProtocol.AttestationBinding(channelBinding)
        }, cancellationToken);
        // Only a success op with a token of 1 to 64 characters counts. Any other reply, or no
        // reply, gives null.
        return response?.Op == jc.rz.hK() && response.Token is { Length: > 0 and <= 64 } token
            ? token
            : null;
    }

    /// <summary>Introspects a relay-signed attestation. Returns the verified
    /// machine id, or null when the attestation doesn't verify or the relay
    /// is unreachable.</summary>
    public static async Task<string?> VerifyAsync(
        string relayServer, string fingerprint, string attestation,
        byte[]? channelBinding, CancellationToken cancellationToken)
    {
        // The same 1 to 64 length limit as issued tokens keeps oversized input from being sent to
        // the relay.
        if (attestation is not { Length: > 0 and <= 64 })
            return null;

        var response = await RequestAsync(relayServer, fingerprint,
            new RelayMessage { Op = jc.rz.hi(), Token = attestation },
            cancellationToken);
        if (response?.Op != jc.rz.hJ()
            || !RelayProtocol.IsValidRemoteId(response.Id)
            || response.Binding == null)
            return null;

        // The binding the relay reports must equal the one for this connection,
        // so an attestation replayed on another connection fails here.
        var expected = RelayProtocol.AttestationBinding(channelBinding);
        // The comparison runs in fixed time so the match does not reveal how many leading
        // characters agree.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(expected),
            Encoding.ASCII.GetBytes(response.Binding))
            ? response.Id
            : null;
    }

    /// <summary>One round trip on its own connection. Null when the relay is
    /// unreachable.</summary>
    static async Task<RelayMessage?> RequestAsync(
        string relayServer, string fingerprint, RelayMessage request, CancellationToken cancellationToken)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The linked source caps each round trip at five seconds while still honouring the
            // caller's cancellation.
            cts.CancelAfter(Timeout);
            var (client, stream) = await RelayConnector.ConnectAsync(relayServer, fingerprint, cts.Token);
            using var _0 = client;
            using var _1 = stream;
            await RelayProtocol.SendAsync(stream, request, cts.Token);
            return await RelayProtocol.ReceiveAsync(stream, cts.Token);
        }
        catch (Exception ex) when (HostAgent.IsNetworkFailure(ex) && !cancellationToken.IsCancellationRequested) // relay unreachable
        {
            return null;
        }
    }
}
