using BrinoRen.Shared;
using Xunit;

namespace BrinoRen.Tests;

public sealed class FramingTests
{
    private static readonly CancellationToken Ct = CancellationToken.None;

    [Fact]
    public async Task RoundTripsThenReturnsNullOnCleanEnd()
    {
        var stream = new MemoryStream();
        await Framing.WriteFrameAsync(stream, [1, 2, 3], Ct);
        // An empty frame reads back as an empty array; only a clean end of stream gives null.
        await Framing.WriteFrameAsync(stream, [], Ct);
        stream.Position = 0;
        Assert.Equal(new byte[] { 1, 2, 3 }, await Framing.ReadFrameAsync(stream, Ct));
        Assert.Empty((await Framing.ReadFrameAsync(stream, Ct))!);
        Assert.Null(await Framing.ReadFrameAsync(stream, Ct));
    }

    [Fact]
    public async Task RefusesFrameOverTheLimit()
    {
        var stream = new MemoryStream();
        await Framing.WriteFrameAsync(stream, new byte[11], Ct);
        stream.Position = 0;
        // With a limit of 10, an 11-byte frame is refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => Framing.ReadFrameAsync(stream, 10, Ct));
        // A negative length in the header is refused the same way.
        await Assert.ThrowsAsync<InvalidDataException>(() => Framing.ReadFrameAsync(new MemoryStream([0xFF, 0xFF, 0xFF, 0xFF]), Ct));
    }

    [Theory]
    [InlineData(2)] // inside the length header
    [InlineData(6)] // inside the payload
    public async Task RefusesCutOffFrame(int keep)
    {
        var stream = new MemoryStream();
        await Framing.WriteFrameAsync(stream, [1, 2, 3, 4, 5], Ct);
        var cut = new MemoryStream(stream.ToArray().Take(keep).ToArray());
        // A stream cut off mid-frame throws, unlike the clean end that returns null.
        await Assert.ThrowsAsync<EndOfStreamException>(() => Framing.ReadFrameAsync(cut, Ct));
    }
}
