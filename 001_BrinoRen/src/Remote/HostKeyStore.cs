/*
 * Declares storage of a fingerprint string per remote ID, where Load may return null.
 */
using BrinoRen.Shared;

namespace BrinoRen.Remote;

internal interface IHostKeyStore
{
    string? Load(string remoteId);
    void Save(string remoteId, string fingerprint);
}
