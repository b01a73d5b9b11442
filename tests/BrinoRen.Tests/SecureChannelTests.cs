using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using BrinoRen.Shared;
using Xunit;

namespace BrinoRen.Tests;

public sealed class SecureChannelTests : IDisposable
{
    private readonly List<TcpClient> _clients = [];
    private readonly CancellationToken _ct = new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token;

    [Fact]
    public async Task BothEndsAgreeAndCarryMessagesBothWays()
    {
        var (viewerEnd, hostEnd) = await PairAsync();
        // The host handshake is started before the viewer's is awaited; awaiting one side alone
        // would hang, each end waiting on the other.
        var hostTask = SecureChannel.EstablishAsync(hostEnd, isHost: true, _ct);
        using var viewer = await SecureChannel.EstablishAsync(viewerEnd, isHost: false, _ct);
        using var host = await hostTask;

        // Equal six-digit codes and equal bindings show both ends derived the same secret.
        Assert.Matches("^[0-9]{6}$", host.VerificationCode);
        Assert.Equal(host.VerificationCode, viewer.VerificationCode);
        Assert.Equal(host.Binding, viewer.Binding);

        var hello = MessageCodec.EncodeHello(new HelloMessage { Name = "pc", Id = "123456789" });
        await viewer.SendAsync(MessageType.Hello, hello, _ct);
        var received = await host.ReceiveAsync(_ct);
        Assert.Equal(MessageType.Hello, received!.Type);
        Assert.Equal("123456789", MessageCodec.DecodeHello(received.Body).Id);

        // Accept carries no body.
        await host.SendAsync(MessageType.Accept, _ct);
        await host.SendAsync(MessageType.Chat, MessageCodec.EncodeText("ciao"), _ct);
        Assert.Equal(MessageType.Accept, (await viewer.ReceiveAsync(_ct))!.Type);
        Assert.Equal("ciao", MessageCodec.DecodeText((await viewer.ReceiveAsync(_ct))!.Body));

        // Closing the host's end is a clean end for the viewer.
        hostEnd.Dispose();
        Assert.Null(await viewer.ReceiveAsync(_ct));
    }

    [Fact]
    public async Task TamperedFrameIsRefused()
    {
        // viewer <-> relay <-> host, where the relay passes the key frames on and flips one bit after.
        var (viewerEnd, relayA) = await PairAsync();
        var (relayB, hostEnd) = await PairAsync();
        var hostTask = SecureChannel.EstablishAsync(hostEnd, isHost: true, _ct);
        var viewerTask = SecureChannel.EstablishAsync(viewerEnd, isHost: false, _ct);
        // One frame each way is the whole key exchange; passing both on unchanged lets the ends
        // agree through the middle.
        await Framing.WriteFrameAsync(relayB, (await Framing.ReadFrameAsync(relayA, _ct))!, _ct);
        await Framing.WriteFrameAsync(relayA, (await Framing.ReadFrameAsync(relayB, _ct))!, _ct);
        using var host = await hostTask;
        using var viewer = await viewerTask;

        await viewer.SendAsync(MessageType.Chat, MessageCodec.EncodeText("pay 10"), _ct);
        var frame = (await Framing.ReadFrameAsync(relayA, _ct))!;
        // One bit of the sealed frame is flipped; the host must throw a CryptographicException,
        // never return the altered text.
        frame[1] ^= 0x01;
        await Framing.WriteFrameAsync(relayB, frame, _ct);
        await Assert.ThrowsAnyAsync<CryptographicException>(() => host.ReceiveAsync(_ct));
    }

    private async Task<(Stream, Stream)> PairAsync()
    {
        var (client, server) = await Loopback.ConnectAsync();
        _clients.Add(client);
        _clients.Add(server);
        return (client.GetStream(), server.GetStream());
    }

    /// <summary>
    /// Both sockets of every pair are closed here.
    /// </summary>
    public void Dispose() => _clients.ForEach(client => client.Dispose());
}
