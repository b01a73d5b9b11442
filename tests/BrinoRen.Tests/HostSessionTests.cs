using System.ComponentModel;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using BrinoRen.Remote;
using BrinoRen.Shared;
using BrinoRen.Unattended;
using Xunit;

namespace BrinoRen.Tests;

/// <summary>
/// The host side of a session through HostAgent: the viewer's steps are played by hand on a
/// loopback link (channel, Hello, then the host's answer), with a test UI in place of Form1.
/// </summary>
public sealed class HostSessionTests : IDisposable
{
    private readonly List<IDisposable> _owned = [];
    private readonly CancellationToken _ct = new CancellationTokenSource(TimeSpan.FromSeconds(60)).Token;

    [Fact]
    public async Task AcceptedSessionSendsTheScreenAndInjectsInput()
    {
        string log = Path.Combine(Path.GetTempPath(), $"brinoren-input-{Guid.NewGuid():N}.log");
        // The input log path is set before the agent starts, so injected input is written there.
        Environment.SetEnvironmentVariable("BRINOREN_INPUT_LOG", log);
        var ui = new TestUi(consent: true);
        var (viewer, serving) = await ConnectAsync(ui, CallerPolicy.Everyone);

        // Accept comes first, before the screen messages.
        Assert.Equal(MessageType.Accept, (await viewer.ReceiveAsync(_ct))!.Type);
        var (width, height) = MessageCodec.DecodeSize(await ExpectAsync(viewer, MessageType.ScreenInfo));
        var screens = MessageCodec.DecodeJson<ScreenListMessage>(await ExpectAsync(viewer, MessageType.ScreenList));
        // The current screen in the list must match the size sent in ScreenInfo.
        Assert.Contains(screens.Screens, screen => screen.Index == screens.Current && screen.Width == width && screen.Height == height);

        // The first frame is a whole JPEG of the streamed area.
        using (var image = ScreenStreamer.DecodeImage(await ExpectAsync(viewer, MessageType.Frame)))
        {
            Assert.Equal(new Size(width, height), image!.Size);
        }
        // Consent is asked with the Hello's name and id and with the channel's verification code,
        // the same code the viewer holds.
        Assert.Equal(("Tester", "987654321", viewer.VerificationCode), ui.ConsentAsked);

        await viewer.SendAsync(MessageType.FrameAck, _ct);
        // The far corner of the streamed screen is the far corner of the (single) virtual desktop.
        await viewer.SendAsync(MessageType.MouseMove, MessageCodec.EncodePoint(width - 1, height - 1), _ct);
        await viewer.SendAsync(MessageType.Key, MessageCodec.EncodeKey(0x41, true, false), _ct);
        await viewer.SendAsync(MessageType.Key, MessageCodec.EncodeKey(0x41, false, false), _ct);
        // The log is written apart from the messages, so the test waits until three lines are
        // present.
        await WaitForAsync(() => File.Exists(log) && File.ReadAllLines(log).Length >= 3);
        // Absolute input spans 0..65535 over the virtual desktop, so the last pixel maps to 65535.
        Assert.Equal(["mouse move virtualdesk absolute dx=65535 dy=65535 data=0", "key vk=0x41 scan=0 down", "key vk=0x41 scan=0 up"],
            File.ReadAllLines(log));

        // Stopping here says Bye to the viewer and records the result.
        ui.Stop!();
        await ExpectAsync(viewer, MessageType.Bye);
        // Serving ends once Bye is sent.
        await serving;
        Assert.Equal("You ended the session.", ui.Ended);
    }

    [Fact]
    public async Task RefusedConsentIsReportedWithItsReason()
    {
        var ui = new TestUi(consent: false);
        var (viewer, serving) = await ConnectAsync(ui, CallerPolicy.Everyone);
        Assert.Contains("did not accept", MessageCodec.DecodeText(await ExpectAsync(viewer, MessageType.Reject)));
        await serving;
        Assert.NotNull(ui.ConsentAsked);
        // A refused caller never gets a session.
        Assert.Null(ui.Session);
    }

    [Fact]
    public async Task NobodyToAskIsARefusal()
    {
        // With nobody able to answer, the session is refused without asking.
        var ui = new TestUi(consent: true) { CanAskConsent = false };
        var (viewer, serving) = await ConnectAsync(ui, CallerPolicy.Everyone);
        Assert.Contains("Nobody", MessageCodec.DecodeText(await ExpectAsync(viewer, MessageType.Reject)));
        await serving;
        Assert.Null(ui.ConsentAsked);
    }

    [Fact]
    public async Task CallerOutsideTheAllowListIsRefusedBeforeConsent()
    {
        var ui = new TestUi(consent: true);
        // Only 111222333 may connect; this caller has no relay attestation, so it is not verified.
        var (viewer, serving) = await ConnectAsync(ui, new CallerPolicy(true, ["111222333"]));
        await ExpectAsync(viewer, MessageType.Reject);
        await serving;
        Assert.Null(ui.ConsentAsked);
    }

    [Fact]
    public async Task MaintenanceRequestsRunTheHostsCallbacksAndReportSuccess()
    {
        var calls = new List<string>();
        var options = new HostSessionOptions
        {
            SendSas = () => { calls.Add("sas"); return true; },
            BlockInput = block => { calls.Add("block " + block); return true; },
            Reboot = () => { calls.Add("reboot"); return true; }
        };
        // The serving task is not awaited here; the deadline and disposal close the link.
        var (viewer, _) = await ConnectAsync(new TestUi(consent: true), CallerPolicy.Everyone, options);
        await ExpectAsync(viewer, MessageType.Accept);

        await viewer.SendAsync(MessageType.SendSas, _ct);
        Assert.Equal("Ctrl+Alt+Del was sent.", MessageCodec.DecodeText(await ExpectAsync(viewer, MessageType.Notice)));
        await viewer.SendAsync(MessageType.BlockInput, new byte[] { 1 }, _ct);
        Assert.Equal("The remote computer's mouse and keyboard are blocked.", MessageCodec.DecodeText(await ExpectAsync(viewer, MessageType.Notice)));
        await viewer.SendAsync(MessageType.BlockInput, new byte[] { 0 }, _ct);
        Assert.Equal("The remote computer's mouse and keyboard are unblocked.", MessageCodec.DecodeText(await ExpectAsync(viewer, MessageType.Notice)));
        await viewer.SendAsync(MessageType.Reboot, _ct);
        Assert.Equal("The remote computer is restarting.", MessageCodec.DecodeText(await ExpectAsync(viewer, MessageType.Notice)));
        await ExpectAsync(viewer, MessageType.HostRestarting);
        // The callbacks run in request order, and BlockInput gets its flag from the body byte.
        Assert.Equal(["sas", "block True", "block False", "reboot"], calls);
    }

    [Fact]
    public async Task RestartAsAdministratorWithAnUnknownUserIsRefusedWithTheLogonsError()
    {
        var options = new HostSessionOptions { ElevateWithCredentials = Elevation.TryCreate };
        var (viewer, _) = await ConnectAsync(new TestUi(consent: true), CallerPolicy.Everyone, options);
        await ExpectAsync(viewer, MessageType.Accept);

        await viewer.SendAsync(MessageType.ElevateWithCredentials,
            MessageCodec.EncodeJson(new CredentialsMessage { User = "brinoren-no-such-user", Password = "Secret-123" }), _ct);
        // 1326 is the Windows logon-failure error; the notice carries that error's system text
        // unchanged.
        Assert.Equal(new Win32Exception(1326).Message, MessageCodec.DecodeText(await ExpectAsync(viewer, MessageType.Notice)));
    }

    /// <summary>Starts HostAgent on one end of a loopback link and plays the viewer's first steps on the other.</summary>
    private async Task<(SecureChannel Viewer, Task Serving)> ConnectAsync(TestUi ui, CallerPolicy policy, HostSessionOptions? options = null)
    {
        // Options and policy are handed over as functions, read from the test's current values.
        var agent = new HostAgent(new TestIdentity(), ui, new NoUnattended(), null, "test", () => options ?? new HostSessionOptions(), false, () => policy);
        _owned.Add(agent);
        var (viewerEnd, hostEnd) = await PairAsync();
        // As HostAgent's own callers do, the link closes when the host is done with it; the test's
        // deadline closes it too, since a pending socket read does not stop on cancellation.
        Task serving = Task.Run(async () =>
        {
            try
            {
                await agent.ServeAsync(hostEnd, _ct);
            }
            finally
            {
                // Closing the host end ends the viewer's reads once the agent returns.
                hostEnd.Dispose();
            }
        });
        _ct.Register(viewerEnd.Dispose);
        var viewer = await SecureChannel.EstablishAsync(viewerEnd, isHost: false, _ct);
        _owned.Add(viewer);
        await viewer.SendAsync(MessageType.Hello,
            MessageCodec.EncodeHello(new HelloMessage { Name = "Tester", Id = "987654321", UserName = "tester", Version = "1" }), _ct);
        return (viewer, serving);
    }

    /// <summary>The next message of the given type; keep-alives and others in between are skipped.</summary>
    private async Task<byte[]> ExpectAsync(SecureChannel channel, MessageType type)
    {
        while (true)
        {
            // A closed channel fails the test instead of looping on null.
            var message = await channel.ReceiveAsync(_ct) ?? throw new EndOfStreamException();
            if (message.Type == type) return message.Body;
        }
    }

    /// <summary>
    /// The condition is polled every 50 ms; the delay throws when the deadline passes.
    /// </summary>
    private async Task WaitForAsync(Func<bool> condition)
    {
        while (!condition()) await Task.Delay(50, _ct);
    }

    private async Task<(Stream, Stream)> PairAsync()
    {
        var (client, server) = await Loopback.ConnectAsync();
        _owned.Add(client);
        _owned.Add(server);
        return (client.GetStream(), server.GetStream());
    }

    /// <summary>
    /// Items are disposed in the order they were added, so the agent goes before its sockets and
    /// channel.
    /// </summary>
    public void Dispose() => _owned.ForEach(item => item.Dispose());

    private sealed class TestUi(bool consent) : IHostUi
    {
        public bool CanAskConsent { get; set; } = true;
        public string LocalUserName => "host";
        public (string Name, string Id, string Code)? ConsentAsked { get; private set; }
        public HostSession? Session { get; private set; }
        public Action? Stop { get; private set; }
        public string? Ended { get; private set; }

        /// <summary>
        /// This records what consent was asked for and answers with the constructor's fixed choice.
        /// </summary>
        public Task<bool> AskConsent(string viewerName, string viewerId, string verificationCode, bool idVerified)
        {
            ConsentAsked = (viewerName, viewerId, verificationCode);
            return Task.FromResult(consent);
        }

        public void SetOnlineStatus(bool online, string status)
        {
        }

        public void SessionEstablished(string viewerName, string viewerId, Action stop, HostSession session, bool unattended, bool resumed)
        {
            Session = session;
            Stop = stop;
        }

        public void SessionEnded(string viewerName, string viewerId, string result) => Ended = result;
    }

    private sealed class TestIdentity : IHostIdentity
    {
        public string RemoteId => "123456789";
        public string RemoteKey => "key";
        public string RelayServer => "localhost:7070";
        public string RelayFingerprint => "";
        public string MachineTag => "tag";
        public string GetIdentityToken() => RemoteKey;
    }

    private sealed class NoUnattended : IUnattendedVerifier
    {
        public bool IsEnabled => false;
        public bool RequiresTotp => false;
        /// <summary>
        /// It throws, so a test fails if the agent reaches for unattended access while it is
        /// disabled.
        /// </summary>
        public AuthChallengeMessage CreateChallenge(byte[] controllerNonce) => throw new InvalidOperationException();
        public bool VerifySignature(string verifiedCaller, byte[] nonce, byte[] proof) => false;
        public bool TryGetRetryDelay(string verifiedCaller, out TimeSpan remaining)
        {
            remaining = TimeSpan.Zero;
            return false;
        }
        public bool VerifyTotpCode(string verifiedCaller, string code) => false;
    }
}
