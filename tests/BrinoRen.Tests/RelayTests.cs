using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using BrinoRen.Relay;
using BrinoRen.Remote;
using BrinoRen.Shared;
using Xunit;

namespace BrinoRen.Tests;

/// <summary>The relay stand-in (stubs/relay), run in-process, driven by the clients' own relay code.</summary>
public sealed class RelayTests : IDisposable
{
    private const string HostId = "123456789", ViewerId = "987654321";
    private readonly RelayServer _relay = new();
    private readonly string _address;
    private readonly List<TcpClient> _clients = [];
    /// <summary>
    /// One 30-second budget per test, so a hung relay fails the test instead of stalling the run.
    /// </summary>
    private readonly CancellationToken _ct = new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token;

    /// <summary>
    /// Start returns the port the in-process relay listens on.
    /// </summary>
    public RelayTests() => _address = $"127.0.0.1:{_relay.Start()}";

    public void Dispose()
    {
        _clients.ForEach(client => client.Close());
        _relay.Stop();
    }

    private async Task<Stream> OpenAsync()
    {
        // Every link is kept so Dispose can close those a test leaves open, such as registrations
        // that must stay live.
        var (client, stream) = await RelayConnector.ConnectAsync(_address, "", _ct);
        _clients.Add(client);
        return stream;
    }

    private async Task<RelayMessage?> AskAsync(Stream link, RelayMessage request)
    {
        await RelayProtocol.SendAsync(link, request, _ct);
        return await RelayProtocol.ReceiveAsync(link, _ct);
    }

    /// <summary>
    /// The endpoints sent here are what GetPeerEndpointsAsync hands back later.
    /// </summary>
    private Task<RelayMessage?> RegisterAsync(Stream link, string id, string key) => AskAsync(link,
        new RelayMessage { Op = RelayOps.Register, Id = id, Key = key, Machine = "m", Endpoints = ["127.0.0.1:7071"] });

    [Fact]
    public async Task ViewerAndHostArePairedAndBytesFlowBothWays()
    {
        var hostLink = await OpenAsync();
        Assert.Equal(RelayOps.Registered, (await RegisterAsync(hostLink, HostId, "k"))?.Op);
        var viewer = await OpenAsync();
        await RelayProtocol.SendAsync(viewer, new RelayMessage { Op = RelayOps.Connect, Target = HostId, Id = ViewerId }, _ct);
        // The host hears of the viewer on its registration link, along with the token to join
        // with.
        var incoming = await RelayProtocol.ReceiveAsync(hostLink, _ct);
        Assert.Equal((RelayOps.Incoming, ViewerId), (incoming?.Op, incoming?.Id));

        // The host joins on a new link; the registration link stays open and keeps it online.
        var host = await OpenAsync();
        Assert.Equal(RelayOps.Paired, (await AskAsync(host, new RelayMessage { Op = RelayOps.Join, Token = incoming!.Token }))?.Op);
        Assert.Equal(RelayOps.Paired, (await RelayProtocol.ReceiveAsync(viewer, _ct))?.Op);
        await Framing.WriteFrameAsync(viewer, Encoding.UTF8.GetBytes("to host"), _ct);
        Assert.Equal("to host", Encoding.UTF8.GetString((await Framing.ReadFrameAsync(host, _ct))!));
        await Framing.WriteFrameAsync(host, Encoding.UTF8.GetBytes("to viewer"), _ct);
        Assert.Equal("to viewer", Encoding.UTF8.GetString((await Framing.ReadFrameAsync(viewer, _ct))!));

        // The token was for one join only; closing one side closes the other.
        Assert.Equal(RelayErrorCodes.BadRequest, (await AskAsync(await OpenAsync(), new RelayMessage { Op = RelayOps.Join, Token = incoming.Token }))?.Code);
        host.Dispose();
        // A null frame is the clean end of the stream, not an error.
        Assert.Null(await Framing.ReadFrameAsync(viewer, _ct));
    }

    /// <summary>
    /// A fingerprint that matches nothing must end in an AuthenticationException, never in a
    /// working link.
    /// </summary>
    [Fact]
    public async Task MistypedRelayFingerprintRefusesTheRelayInsteadOfPlainTcp() =>
        await Assert.ThrowsAsync<AuthenticationException>(() => RelayConnector.ConnectAsync(_address, "ABCD 1234", _ct));

    [Fact]
    public async Task OfflineTargetAndDuplicateIdAreRefused()
    {
        Assert.Equal(RelayErrorCodes.Offline, (await AskAsync(await OpenAsync(), new RelayMessage { Op = RelayOps.Connect, Target = HostId, Id = ViewerId }))?.Code);
        Assert.Equal(RelayOps.Registered, (await RegisterAsync(await OpenAsync(), HostId, "first"))?.Op);
        // The first link is still open and registered, so another key cannot take the ID.
        Assert.Equal(RelayErrorCodes.IdTaken, (await RegisterAsync(await OpenAsync(), HostId, "second"))?.Code);
        // The key the ID was first registered with may register it again.
        Assert.Equal(RelayOps.Registered, (await RegisterAsync(await OpenAsync(), HostId, "first"))?.Op);
    }

    [Fact]
    public async Task PresenceFollowsTheRegisteredLink()
    {
        var hostLink = await OpenAsync();
        await RegisterAsync(hostLink, HostId, "k");
        Assert.True(await DirectConnection.IsPeerOnlineAsync(_address, "", HostId, _ct));
        Assert.False(await DirectConnection.IsPeerOnlineAsync(_address, "", ViewerId, _ct));
        var batch = await DirectConnection.GetBatchPeerStatusAsync(_address, "", [HostId, ViewerId], _ct);
        Assert.Equal((true, false), (batch[HostId], batch[ViewerId]));
        Assert.Equal(["127.0.0.1:7071"], await DirectConnection.GetPeerEndpointsAsync(_address, "", HostId, _ct));

        hostLink.Dispose(); // a closed link unregisters
        // Unregistering waits for the relay to see the close, so this polls up to 50 × 100 ms = 5
        // s.
        for (var i = 0; i < 50 && await DirectConnection.IsPeerOnlineAsync(_address, "", HostId, _ct) != false; i++)
            await Task.Delay(100, _ct);
        Assert.False(await DirectConnection.IsPeerOnlineAsync(_address, "", HostId, _ct));
    }

    [Fact]
    public async Task AttestationIsCheckedWithItsIdAndBinding()
    {
        await RegisterAsync(await OpenAsync(), ViewerId, "secret");
        // The binding must come back unchanged from the check, tying the attestation to one
        // channel.
        var binding = RelayProtocol.AttestationBinding([1, 2, 3]);
        var link = await OpenAsync();
        var attest = new RelayMessage { Op = RelayOps.Attest, Id = ViewerId, Key = "wrong", Machine = "m", Binding = binding };
        // A wrong key gets an error on the same link, which stays usable for the next try.
        Assert.Equal(RelayOps.Error, (await AskAsync(link, attest))?.Op);
        attest.Key = "secret";
        var attested = await AskAsync(link, attest);
        Assert.Equal(RelayOps.Attested, attested?.Op);

        // The token is checked from another link, as a third party would do it.
        var reply = await AskAsync(await OpenAsync(), new RelayMessage { Op = RelayOps.CheckAttestation, Token = attested!.Token });
        Assert.Equal((RelayOps.AttestationChecked, ViewerId, binding), (reply?.Op, reply?.Id, reply?.Binding));
    }
}
