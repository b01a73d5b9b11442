using BrinoRen.Shared;

namespace BrinoRen.Remote;

/// <summary>One agent's relay credentials. <see cref="Id"/> is the fingerprint
/// registered with the relay. <see cref="Key"/> is the credential presented to
/// the relay. <see cref="MachineTag"/> is the machine label sent along with it.</summary>
sealed record CallerIdentity(string Id, string Key, string? MachineTag);
