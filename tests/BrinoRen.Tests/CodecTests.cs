using BrinoRen.Shared;
using Xunit;

namespace BrinoRen.Tests;

public sealed class RelayProtocolTests
{
    /// <summary>
    /// A missing port means DefaultPort and surrounding spaces are trimmed. A bare "::1" is a host,
    /// not host:port. Ports must lie in 1..65535.
    /// </summary>
    [Theory]
    [InlineData("relay.example.com:7443", true, "relay.example.com", 7443)]
    [InlineData(" localhost ", true, "localhost", RelayProtocol.DefaultPort)]
    [InlineData("127.0.0.1:7070", true, "127.0.0.1", 7070)]
    [InlineData("::1", true, "::1", RelayProtocol.DefaultPort)]
    [InlineData("host:0", false, "", 0)]
    [InlineData("host:65536", false, "", 0)]
    [InlineData("host:x", false, "", 0)]
    [InlineData("bad host", false, "", 0)]
    [InlineData("", false, "", 0)]
    public void ParsesEndpoints(string text, bool ok, string host, int port)
    {
        Assert.Equal(ok, RelayProtocol.TryParseEndpoint(text, out var parsedHost, out var parsedPort));
        if (!ok) return;
        Assert.Equal(host, parsedHost);
        Assert.Equal(port, parsedPort);
    }

    /// <summary>
    /// A valid ID has exactly nine digits and no leading zero; null is invalid.
    /// </summary>
    [Theory]
    [InlineData("123456789", true)]
    [InlineData("012345678", false)]
    [InlineData("12345678", false)]
    [InlineData("1234567890", false)]
    [InlineData("12345678a", false)]
    [InlineData(null, false)]
    public void ValidatesIds(string? id, bool valid) => Assert.Equal(valid, RelayProtocol.IsValidRemoteId(id));

    [Fact]
    public void NormalizesAndFormatsIds()
    {
        // Spaces and hyphens are removed.
        Assert.Equal("123456789", RelayProtocol.NormalizeRemoteId(" 123 456-789 "));
        Assert.Equal("123 456 789", RelayProtocol.FormatRemoteId("123456789"));
        // Anything that is not nine digits comes back unchanged.
        Assert.Equal("12345", RelayProtocol.FormatRemoteId("12345"));
    }
}

public sealed class MessageCodecTests
{
    [Fact]
    public void FixedSizeBodiesRequireExactLength()
    {
        Assert.Equal((1920, 1080), MessageCodec.DecodeSize(MessageCodec.EncodeSize(1920, 1080)));
        // A size body is exactly 8 bytes, so 7 is refused.
        Assert.Throws<InvalidDataException>(() => MessageCodec.DecodeSize(new byte[7]));
        Assert.Throws<InvalidDataException>(() => MessageCodec.DecodePoint(new byte[9]));
        Assert.Throws<InvalidDataException>(() => MessageCodec.DecodeWheel(new byte[3]));
        Assert.Throws<InvalidDataException>(() => MessageCodec.DecodeKey(new byte[1]));
        Assert.Throws<InvalidDataException>(() => MessageCodec.DecodeMouseButton(new byte[3]));
        // The length is right here, but the button value 3 is refused.
        Assert.Throws<InvalidDataException>(() => MessageCodec.DecodeMouseButton([3, 1]));
        Assert.Throws<InvalidDataException>(() => MessageCodec.DecodeFileData(new byte[3]));
        // The wheel delta is clamped: 5000 comes back as 1200.
        Assert.Equal(1200, MessageCodec.DecodeWheel(MessageCodec.EncodeWheel(5000)));
        Assert.Equal((65, true, true), MessageCodec.DecodeKey(MessageCodec.EncodeKey(65, true, true)));
    }

    [Fact]
    public void PeerTextIsCut()
    {
        // Peer text is cut to 300 characters, a Hello Name to 80 and an Id to 20. An absent
        // UserName stays null.
        Assert.Equal(300, MessageCodec.DecodeText(MessageCodec.EncodeText(new string('x', 1000))).Length);
        var hello = MessageCodec.DecodeHello(MessageCodec.EncodeHello(new HelloMessage { Name = new string('n', 500), Id = new string('1', 50) }));
        Assert.Equal(80, hello.Name!.Length);
        Assert.Equal(20, hello.Id!.Length);
        Assert.Null(hello.UserName);
        var (id, data) = MessageCodec.DecodeFileData(MessageCodec.EncodeFileData(7, [9, 8]));
        Assert.Equal(7, id);
        Assert.Equal(new byte[] { 9, 8 }, data.ToArray());
    }
}
