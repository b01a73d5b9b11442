/*
 * Exposes a host's remote ID, key, relay server and fingerprint, machine tag, and identity token.
 */
namespace BrinoRen.Remote;

internal interface IHostIdentity
{
    string RemoteId { get; }
    string RemoteKey { get; }
    string RelayServer { get; }
    string RelayFingerprint { get; }
    string MachineTag { get; }
    string GetIdentityToken();
}
