using System.Drawing;
using System.Security.Cryptography;
using BrinoRen.Remote;
using BrinoRen.Shared;
using Xunit;

namespace BrinoRen.Tests;

/// <summary>The viewer's checks of a host: key pinning with real signatures, and where input lands.</summary>
public sealed class ViewerSessionTests
{
    private static readonly byte[] Binding = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();

    private static AuthChallengeMessage Challenge(ECDsa key, byte[] signed) => new()
    {
        Salt = Convert.ToBase64String(new byte[16]),
        Iterations = UnattendedAuth.DefaultIterations,
        HostKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()),
        HostSignature = HostIdentityProof.Sign(key, signed)
    };

    [Fact]
    public void PinningStatesFollowTheKeyAndItsSignature()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var good = Challenge(key, Binding);
        var otherKey = Challenge(other, Binding);

        Assert.Equal(HostKeyStatus.FirstUse, HostKeyPinning.Evaluate(null, good, Binding));
        Assert.Equal(HostKeyStatus.Trusted, HostKeyPinning.Evaluate(good.HostKey, good, Binding));
        Assert.Equal(HostKeyStatus.Changed, HostKeyPinning.Evaluate(otherKey.HostKey, good, Binding));
        // A signature of another channel, or by another key, proves nothing about this one.
        Assert.Equal(HostKeyStatus.Invalid, HostKeyPinning.Evaluate(good.HostKey, Challenge(key, [.. Binding.Reverse()]), Binding));
        Assert.Equal(HostKeyStatus.Invalid, HostKeyPinning.Evaluate(null,
            new AuthChallengeMessage { HostKey = good.HostKey, HostSignature = otherKey.HostSignature }, Binding));
        Assert.Equal(HostKeyStatus.Missing, HostKeyPinning.Evaluate(good.HostKey, new AuthChallengeMessage(), Binding));
        Assert.Equal(HostKeyStatus.NotSupported, HostKeyPinning.Evaluate(null, new AuthChallengeMessage(), Binding));
        // The fingerprints the warning shows differ for the two keys.
        Assert.NotEqual(HostIdentityProof.Fingerprint(good.HostKey!), HostIdentityProof.Fingerprint(otherKey.HostKey!));
    }

    [Fact]
    public void CanvasMapsPointsToHostPixels()
    {
        using var canvas = new RemoteCanvas { Size = new Size(640, 400), RemoteSize = new Size(1280, 800) };
        canvas.ShowFrame(new Bitmap(1280, 800));

        // Fitted: half scale, so the middle of the canvas is the middle of the host screen.
        Assert.True(canvas.MapDropPoint(new Point(320, 200), out var fitted));
        Assert.Equal(new Point(640, 400), fitted);

        // Actual size: 1:1 from the top-left corner.
        canvas.StretchToFill = false;
        Assert.True(canvas.MapDropPoint(new Point(320, 200), out var actual));
        Assert.Equal(new Point(320, 200), actual);

        // Letterboxed: a wider canvas leaves bars left and right that map to nothing.
        canvas.StretchToFill = true;
        canvas.Size = new Size(1000, 400);
        Assert.False(canvas.MapDropPoint(new Point(10, 200), out _));
        Assert.True(canvas.MapDropPoint(new Point(500, 200), out var centre));
        Assert.Equal(new Point(640, 400), centre);
    }
}
