using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using BrinoRen.Shared;

namespace BrinoRen.Remote;

/// Direct LAN connections and peer-status queries.
///
/// Phase 1 (direct): For LAN peers, connect directly to the host's TCP listener
/// instead of going through the relay. Saves bandwidth and reduces relay latency.
/// The client discovers LAN endpoints via the relay's peer-lookup, then attempts
/// direct TCP by sending a ConnReq.
///
/// Phase 2 (status): Ask the relay which peers are online, in batches, falling
/// back to one query per peer when the relay does not answer batch requests.
///
/// Both operations are best-effort with short timeouts (1.5 seconds per direct
/// attempt, 5 seconds per relay query) so they never block the main connection flow.
internal static class DirectConnection
{
    public const int Port = 7071;
    private static readonly TimeSpan AttemptTimeout = TimeSpan.FromMilliseconds(1500);

    public static List<string> LocalEndpoints()
    {
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up
                && n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                && !n.Description.Contains("virtual", StringComparison.OrdinalIgnoreCase)
                && !n.Description.Contains("vpn", StringComparison.OrdinalIgnoreCase)
                && !n.Description.Contains("wintun", StringComparison.OrdinalIgnoreCase))
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork
                && !IPAddress.IsLoopback(a.Address)
                && !a.Address.ToString().StartsWith("169.254.", StringComparison.Ordinal))
            .Select(a => $"{a.Address}:{Port}")
            .Distinct()
            .Take(6)
            .ToList();
    }

    // ---- Phase 1: direct connect ----

    /// Connect to any of the given endpoints directly via TCP + ConnReq.
    /// Returns (TcpClient, stream) on success, null if none succeed.
    public static async Task<(TcpClient Client, Stream Stream)?> TryConnectAsync(
        IEnumerable<string> endpoints, string targetId, CancellationToken cancellationToken)
    {
        foreach (var ep in endpoints)
        {
            if (!RelayProtocol.TryParseEndpoint(ep, out var ip, out var port)) continue;
            // Only literal IP addresses are tried, so host names are skipped without any DNS
            // lookup.
            if (!IPAddress.TryParse(ip, out var _)) continue;

            var client = new TcpClient { NoDelay = true };
            try
            {
                using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // The 1.5 second limit covers connect, the ConnReq send and the reply together,
                // not each step separately.
                attemptCts.CancelAfter(AttemptTimeout);
                await client.ConnectAsync(ip, port, attemptCts.Token);
                var stream = client.GetStream();

                await RelayProtocol.SendAsync(stream, new RelayMessage
                {
                    Op = RelayProtocol.OpConnReq,
                    Target = targetId,
                    License = RelayProtocol.DirectLicense
                }, attemptCts.Token);

                var ok = await RelayProtocol.ReceiveAsync(stream, attemptCts.Token);
                // On success the caller owns both the client and the stream. Any other reply,
                // including none, falls through to disposal and the next endpoint.
                if (ok?.Op == RelayProtocol.OpConnOk)
                    return (client, stream);
            }
            catch (Exception ex) when (HostAgent.IsRecoverableSessionFault(ex))
            {
                // Try the next endpoint.
            }
            // This is reached after a failed attempt or a non-ConnOk reply, so every client that
            // is not returned is disposed.
            client.Dispose();
        }
        // Null is returned for an empty list and when every endpoint fails.
        return null;
    }

    /// Ask the relay for the target's LAN endpoints without connecting to the target.
    public static async Task<List<string>> GetPeerEndpointsAsync(
        string relayServer, string fingerprint, string targetId, CancellationToken cancellationToken)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(TimeSpan.FromSeconds(5));
            var (client, stream) = await RelayConnector.ConnectAsync(relayServer, fingerprint, cts.Token);
            try
            {
                await RelayProtocol.SendAsync(
                    stream,
                    new RelayMessage { Op = RelayProtocol.OpLanEndpointReq, Target = targetId },
                    cts.Token);
                var reply = await RelayProtocol.ReceiveAsync(stream, cts.Token);
                // Both a missing list and an unexpected reply yield an empty list, so callers only
                // need to check the count.
                return reply?.Op == RelayProtocol.OpLanEndpointRes
                    ? reply.Endpoints ?? new List<string>()
                    : new List<string>();
            }
            finally
            {
                // The stream is disposed before the client on every path, including a timeout
                // during the exchange.
                await stream.DisposeAsync();
                client.Dispose();
            }
        }
        catch (Exception ex) when (HostAgent.IsRecoverableSessionFault(ex))
        {
            return new List<string>();
        }
    }

    // ---- Phase 2: status ----

    /// Ask the relay whether the target is online. Returns null on transport failure.
    public static async Task<bool?> IsPeerOnlineAsync(
        string relayServer, string fingerprint, string targetId, CancellationToken cancellationToken)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(TimeSpan.FromSeconds(5));
            var (client, stream) = await RelayConnector.ConnectAsync(relayServer, fingerprint, cts.Token);
            try
            {
                await RelayProtocol.SendAsync(
                    stream,
                    new RelayMessage { Op = RelayProtocol.OpPeerStatusReq, Target = targetId },
                    cts.Token);
                var reply = await RelayProtocol.ReceiveAsync(stream, cts.Token);
                // Any reply other than a status response is treated the same as a transport
                // failure and returns null.
                return reply?.Op == RelayProtocol.OpPeerStatusRes ? reply.Online : null;
            }
            finally
            {
                await stream.DisposeAsync();
                client.Dispose();
            }
        }
        catch (Exception ex) when (HostAgent.IsRecoverableSessionFault(ex))
        {
            return null;
        }
    }

    /// Batch-lookup which targets are online. Chunks into groups of 200.
    public static async Task<Dictionary<string, bool>> GetBatchPeerStatusAsync(
        string relayServer, string fingerprint,
        IReadOnlyList<string> targetIds, CancellationToken cancellationToken)
    {
        // Ordinal comparison matches the HashSet built from relay replies, so ids are matched
        // exactly by case.
        var aggregated = new Dictionary<string, bool>(StringComparer.Ordinal);
        var usedFallback = false;
        foreach (var chunk in targetIds.Chunk(200))
        {
            // This stays false until the relay connection exists, so the catch can tell "relay
            // unreachable" apart from "relay dropped an unknown request".
            var connected = false;
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                cts.CancelAfter(TimeSpan.FromSeconds(5));
                var (client, stream) = await RelayConnector.ConnectAsync(relayServer, fingerprint, cts.Token);
                connected = true;
                try
                {
                    await RelayProtocol.SendAsync(
                        stream,
                        new RelayMessage { Op = RelayProtocol.OpStatusBatchReq, Targets = chunk.ToList() },
                        cts.Token);
                    var reply = await RelayProtocol.ReceiveAsync(stream, cts.Token);
                    if (reply?.Op == RelayProtocol.OpStatusBatchRes)
                    {
                        var onlineSet = new HashSet<string>(reply.OnlineIds ?? new List<string>(),
                            StringComparer.Ordinal);
                        // Every id in the chunk gets an entry. Ids missing from OnlineIds count as
                        // offline. A reply with any other op records nothing for the chunk and
                        // moves on.
                        foreach (var id in chunk)
                            aggregated[id] = onlineSet.Contains(id);
                    }
                    else if (reply is null)
                    {
                        // Relay closed without replying (old relay servers don't know OpStatusBatchReq)
                        usedFallback = true;
                        // Breaking out here skips the remaining chunks. The per-target fallback
                        // below then re-queries every id, including chunks that were already
                        // answered.
                        break;
                    }
                }
                finally
                {
                    await stream.DisposeAsync();
                    client.Dispose();
                }
            }
            catch (Exception ex) when (HostAgent.IsRecoverableSessionFault(ex) && !cancellationToken.IsCancellationRequested)
            {
                // If the relay closed without a reply, it's an older deployment.
                if (connected && ex is IOException or SocketException) { usedFallback = true; break; }
                // A failure before connecting, or any other recoverable fault, ends the lookup
                // without the fallback. Ids from later chunks are then simply absent.
                return aggregated; // transport failure for this chunk; return what we have
            }
        }

        // Fallback: query each target individually via OpPeerStatusReq.
        if (usedFallback)
        {
            // This queries all targets at once, one relay connection per id, each with its own 5
            // second limit. Results overwrite any batch answers already stored.
            var tasks = targetIds.Select(id => IsPeerOnlineAsync(relayServer, fingerprint, id, cancellationToken));
            var results = await Task.WhenAll(tasks);
            for (var i = 0; i < targetIds.Count; i++)
            {
                // A null result means that query failed in transport. The id keeps any earlier
                // batch value, or stays absent, rather than being recorded as offline.
                if (results[i] is { } online)
                    aggregated[targetIds[i]] = online;
            }
        }

        return aggregated;
    }
}
