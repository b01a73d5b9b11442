using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text.Json;
using BrinoRen.Shared;
using BrinoRen.Unattended;

namespace BrinoRen.Remote;

/// <summary>
/// Makes this computer reachable by its ID: keeps its registration with the relay alive, answers
/// the relay's incoming calls and direct LAN links, checks each caller (allow-list, then the
/// unattended password or the local user's consent) and runs the accepted sessions.
/// </summary>
internal sealed class HostAgent : IDisposable
{
    private static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan RelayReplyTimeout = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan MaxRetryDelay = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan HandshakeTimeout = TimeSpan.FromSeconds(30);
    /// <summary>How long a viewer may take to type its password or code.</summary>
    private static readonly TimeSpan AnswerTimeout = TimeSpan.FromMinutes(3);
    /// <summary>From the Hello to Accept: the checks, the consent window or the password and code prompts.</summary>
    private static readonly TimeSpan AdmissionTimeout = TimeSpan.FromMinutes(6);

    private readonly IHostIdentity _identity;
    private readonly IHostUi _ui;
    private readonly IUnattendedVerifier? _verifier;
    private readonly IDesktopDispatcher? _desktop;
    private readonly Func<HostSessionOptions> _sessionOptions;
    private readonly Func<CallerPolicy> _callerPolicy;
    private readonly object _gate = new();
    private CancellationTokenSource? _registration;
    private CancellationTokenSource _running = new();
    private TcpListener? _listener;

    /// <param name="identity">This host's ID, relay key and relay.</param>
    /// <param name="ui">Where online state, consent and sessions are shown.</param>
    /// <param name="verifier">The unattended check; null uses this machine's unattended setup, read again for every caller.</param>
    /// <param name="desktop">Runs capture and input on the input desktop; null runs them on the calling thread.</param>
    /// <param name="commandPipe">The local command pipe's name; the host takes callers only from the relay and its LAN port.</param>
    /// <param name="sessionOptions">Creates each session's maintenance callbacks.</param>
    /// <param name="start">Registers right away; otherwise <see cref="ApplyCurrentNetworkSettings"/> starts it.</param>
    /// <param name="callerPolicy">Who may connect, asked again for every caller.</param>
    public HostAgent(IHostIdentity identity, IHostUi ui, IUnattendedVerifier? verifier, IDesktopDispatcher? desktop,
        string commandPipe, Func<HostSessionOptions> sessionOptions, bool start, Func<CallerPolicy> callerPolicy)
    {
        _identity = identity;
        _ui = ui;
        _verifier = verifier;
        _desktop = desktop;
        _sessionOptions = sessionOptions;
        _callerPolicy = callerPolicy;
        if (start)
        {
            ApplyCurrentNetworkSettings();
        }
    }

    /// <summary>
    /// (Re)registers with the current relay, ID and licence; also starts the agent again after
    /// <see cref="Dispose"/>. Sessions already running are kept.
    /// </summary>
    public void ApplyCurrentNetworkSettings()
    {
        CancellationToken registration;
        lock (_gate)
        {
            _registration?.Cancel();
            if (_running.IsCancellationRequested)
            {
                _running = new CancellationTokenSource();
            }
            _registration = CancellationTokenSource.CreateLinkedTokenSource(_running.Token);
            registration = _registration.Token;
            _listener ??= StartListener(_running.Token);
        }
        _ = Task.Run(() => KeepRegisteredAsync(registration));
    }

    /// <summary>Goes offline: ends the registration, the LAN listener and every session.</summary>
    public void Dispose()
    {
        lock (_gate)
        {
            _running.Cancel();
            _registration = null;
            _listener?.Stop();
            _listener = null;
        }
    }

    // ---------------- Exception classes ----------------

    /// <summary>
    /// A failure of the link or of the peer rather than of this program: the connection is lost,
    /// refused, timed out, cancelled, closed, or delivered something unreadable. Every caller that
    /// survives a dropped connection filters on this one test.
    /// </summary>
    public static bool IsNetworkFailure(Exception exception) => exception is IOException or SocketException
        or ObjectDisposedException or OperationCanceledException or TimeoutException or AuthenticationException
        or InvalidDataException or JsonException or CryptographicException;

    public static bool IsRecoverableSessionFault(Exception exception) => IsNetworkFailure(exception);

    public static bool IsHandled(Exception exception) => IsNetworkFailure(exception);

    public static bool IsConnectionScopeException(Exception exception) => IsNetworkFailure(exception);

    public static bool IsExpectedConnectionFailure(Exception exception) => IsNetworkFailure(exception);

    public static bool IsCancellationOrShutdown(Exception exception) => IsNetworkFailure(exception);

    // ---------------- Relay registration ----------------

    private async Task KeepRegisteredAsync(CancellationToken token)
    {
        int failures = 0;
        while (!token.IsCancellationRequested)
        {
            string relay = _identity.RelayServer;
            string fingerprint = _identity.RelayFingerprint;
            TimeSpan retry = TimeSpan.FromSeconds(Math.Min(MaxRetryDelay.TotalSeconds, Math.Pow(2, failures)));
            string offline = FormText.StatusOffline;
            try
            {
                var (client, stream) = await RelayConnector.ConnectAsync(relay, fingerprint, token);
                using (client)
                using (stream)
                using (token.Register(client.Dispose))
                {
                    await RelayProtocol.SendAsync(stream, new RelayMessage
                    {
                        Op = RelayOps.Register,
                        Id = _identity.RemoteId,
                        Key = _identity.GetIdentityToken(),
                        Machine = _identity.MachineTag,
                        Name = Environment.MachineName,
                        Version = AppUpdateChecker.CurrentVersion.ToString(),
                        Endpoints = DirectConnection.LocalEndpoints()
                    }, token);
                    RelayMessage? reply = await ReceiveWithinAsync(client, stream, RelayReplyTimeout, token);
                    if (reply?.Op == RelayOps.Registered)
                    {
                        failures = 0;
                        _ui.SetOnlineStatus(true, FormText.StatusOnline);
                        await ServeRegistrationAsync(stream, relay, fingerprint, token);
                    }
                    else if (reply?.Op == RelayOps.Error && reply.Code == RelayErrorCodes.IdTaken)
                    {
                        // Another computer holds this ID on the relay (a copied store): say so and
                        // look again later, when that one may have gone.
                        offline = "This ID is already in use on another computer.";
                        retry = MaxRetryDelay;
                    }
                    else if (reply?.Op == RelayOps.Error && !string.IsNullOrEmpty(reply.Message))
                    {
                        offline = reply.Message!;
                    }
                }
            }
            catch (Exception ex) when (IsNetworkFailure(ex))
            {
            }

            if (token.IsCancellationRequested)
            {
                return;
            }

            _ui.SetOnlineStatus(false, offline);
            failures++;
            try
            {
                await Task.Delay(retry, token);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    /// <summary>Pings the registered link and answers its incoming calls until it drops.</summary>
    private async Task ServeRegistrationAsync(Stream stream, string relay, string fingerprint, CancellationToken token)
    {
        using var link = CancellationTokenSource.CreateLinkedTokenSource(token);
        using var closing = link.Token.Register(stream.Dispose);
        long lastHeard = Stopwatch.GetTimestamp();
        Task pinging = Task.Run(async () =>
        {
            while (true)
            {
                await Task.Delay(PingInterval, link.Token);
                // A relay that stopped answering pings is gone even if the socket looks open.
                if (Stopwatch.GetTimestamp() - Interlocked.Read(ref lastHeard) > 3 * PingInterval.TotalSeconds * Stopwatch.Frequency)
                {
                    stream.Dispose();
                    return;
                }
                await RelayProtocol.SendAsync(stream, new RelayMessage { Op = RelayOps.Ping }, link.Token);
            }
        });
        try
        {
            while (true)
            {
                RelayMessage message = await RelayProtocol.ReceiveAsync(stream, link.Token)
                    ?? throw new EndOfStreamException();
                Interlocked.Exchange(ref lastHeard, Stopwatch.GetTimestamp());
                if (message.Op == RelayOps.Incoming && !string.IsNullOrEmpty(message.Token))
                {
                    CancellationToken sessions = _running.Token;
                    _ = Task.Run(() => JoinAsync(relay, fingerprint, message.Token!, sessions));
                }
            }
        }
        finally
        {
            link.Cancel();
            try
            {
                await pinging;
            }
            catch (Exception ex) when (IsNetworkFailure(ex))
            {
            }
        }
    }

    /// <summary>Answers one incoming call: a new relay link joined with the call's token.</summary>
    private async Task JoinAsync(string relay, string fingerprint, string callToken, CancellationToken token)
    {
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(RelayReplyTimeout);
            var (client, stream) = await RelayConnector.ConnectAsync(relay, fingerprint, timeout.Token);
            using (client)
            using (stream)
            {
                RelayMessage? reply;
                using (timeout.Token.Register(client.Dispose))
                {
                    await RelayProtocol.SendAsync(stream, new RelayMessage { Op = RelayOps.Join, Token = callToken }, timeout.Token);
                    reply = await RelayProtocol.ReceiveAsync(stream, timeout.Token);
                }
                if (reply?.Op == RelayOps.Paired)
                {
                    // From here the relay pipes bytes between this link and the viewer's.
                    await ServeAsync(stream, token);
                }
            }
        }
        catch (Exception ex)
        {
            LogUnexpected(ex);
        }
    }

    // ---------------- Direct LAN links ----------------

    private TcpListener? StartListener(CancellationToken token)
    {
        var listener = new TcpListener(IPAddress.Any, DirectConnection.Port);
        try
        {
            listener.Start();
        }
        catch (SocketException ex)
        {
            // Another program (or another instance) has the port: callers reach this host through the relay.
            CrashLog.Write("Direct connections are off", ex);
            return null;
        }
        _ = Task.Run(() => AcceptDirectAsync(listener, token));
        return listener;
    }

    private async Task AcceptDirectAsync(TcpListener listener, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync();
            }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException or InvalidOperationException)
            {
                // Dispose stopped the listener.
                return;
            }
            _ = Task.Run(() => ServeDirectAsync(client, token));
        }
    }

    /// <summary>A viewer on the LAN asks for this ID (OpConnReq); the link then carries the session.</summary>
    private async Task ServeDirectAsync(TcpClient client, CancellationToken token)
    {
        using (client)
        {
            try
            {
                client.NoDelay = true;
                Stream stream = client.GetStream();
                RelayMessage? request = await ReceiveWithinAsync(client, stream, RelayReplyTimeout, token);
                if (request?.Op != RelayProtocol.OpConnReq || request.Target != _identity.RemoteId)
                {
                    return;
                }
                await RelayProtocol.SendAsync(stream, new RelayMessage { Op = RelayProtocol.OpConnOk }, token);
                await ServeAsync(stream, token);
            }
            catch (Exception ex)
            {
                LogUnexpected(ex);
            }
        }
    }

    /// <summary>A dropped or refused link is normal; anything else is a fault worth the log.</summary>
    private static void LogUnexpected(Exception exception)
    {
        if (!IsNetworkFailure(exception))
        {
            CrashLog.Write("Incoming connection failed", exception);
        }
    }

    /// <summary>
    /// One relay message within <paramref name="timeout"/>. A socket read does not stop on
    /// cancellation by itself, so the timeout closes the client instead.
    /// </summary>
    private static async Task<RelayMessage?> ReceiveWithinAsync(TcpClient client, Stream stream, TimeSpan timeout, CancellationToken token)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(timeout);
        using (deadline.Token.Register(client.Dispose))
        {
            return await RelayProtocol.ReceiveAsync(stream, deadline.Token);
        }
    }

    // ---------------- One caller ----------------

    /// <summary>
    /// Runs one connection from a viewer: secure channel, Hello, caller policy, then the unattended
    /// check or the local user's consent, and the session. The caller owns and closes the stream.
    /// </summary>
    internal async Task ServeAsync(Stream stream, CancellationToken token)
    {
        // Until the session starts, a caller that stalls (or a user who never answers) ends the
        // connection: a socket read does not stop on cancellation by itself, so the stream is closed.
        using var handshake = CancellationTokenSource.CreateLinkedTokenSource(token);
        handshake.CancelAfter(HandshakeTimeout);
        using var admission = CancellationTokenSource.CreateLinkedTokenSource(token);
        admission.CancelAfter(AdmissionTimeout);
        CancellationTokenRegistration closeOnHandshake = handshake.Token.Register(stream.Dispose);
        CancellationTokenRegistration closeOnAdmission = admission.Token.Register(stream.Dispose);
        try
        {
            using SecureChannel channel = await SecureChannel.EstablishAsync(stream, isHost: true, handshake.Token);
            ChannelMessage? first = await channel.ReceiveAsync(handshake.Token);
            closeOnHandshake.Dispose();
            if (first?.Type != MessageType.Hello)
            {
                return;
            }

            HelloMessage hello = MessageCodec.DecodeHello(first.Body);
            string? verifiedId = await VerifyCallerAsync(hello, channel, admission.Token);
            string viewerId = verifiedId ?? RelayProtocol.NormalizeRemoteId(hello.Id ?? "");
            string viewerName = string.IsNullOrWhiteSpace(hello.Name) ? viewerId : hello.Name!;

            if (!_callerPolicy().Allows(verifiedId))
            {
                await RejectAsync(channel, CallerPolicy.DeniedReason(verifiedId), admission.Token);
                return;
            }

            IUnattendedVerifier? verifier = _verifier ?? UnattendedVerifier.TryCreate();
            bool unattended = verifier is { IsEnabled: true };
            bool admitted = unattended
                ? await AuthenticateAsync(channel, verifier!, verifiedId ?? "", admission.Token)
                : await AskConsentAsync(channel, viewerName, viewerId, verifiedId is not null, admission.Token);
            if (!admitted)
            {
                return;
            }

            // The Accept describes this host the way a Hello describes the viewer.
            await channel.SendAsync(MessageType.Accept, MessageCodec.EncodeHello(new HelloMessage
            {
                Name = Environment.MachineName,
                Id = _identity.RemoteId,
                UserName = _ui.LocalUserName,
                Version = AppUpdateChecker.CurrentVersion.ToString()
            }), admission.Token);
            closeOnAdmission.Dispose();
            var session = new HostSession(channel, _sessionOptions(), _desktop);
            _ui.SessionEstablished(viewerName, viewerId, session.Stop, session, unattended, false);
            string result = await session.RunAsync(token);
            _ui.SessionEnded(viewerName, viewerId, result);
        }
        finally
        {
            closeOnHandshake.Dispose();
            closeOnAdmission.Dispose();
        }
    }

    /// <summary>
    /// The caller's ID as the relay attests it for this very channel, or null when the viewer sent
    /// no attestation or it does not check out.
    /// </summary>
    private async Task<string?> VerifyCallerAsync(HelloMessage hello, SecureChannel channel, CancellationToken token)
    {
        if (string.IsNullOrEmpty(hello.Attestation))
        {
            return null;
        }
        return await CallerVerification.VerifyAsync(_identity.RelayServer, _identity.RelayFingerprint,
            hello.Attestation!, channel.Binding, token);
    }

    private async Task<bool> AskConsentAsync(SecureChannel channel, string viewerName, string viewerId, bool idVerified, CancellationToken token)
    {
        if (!_ui.CanAskConsent)
        {
            await RejectAsync(channel, "Nobody is signed in at the remote computer to accept the connection.", token);
            return false;
        }

        if (await _ui.AskConsent(viewerName, viewerId, channel.VerificationCode, idVerified))
        {
            return true;
        }
        await RejectAsync(channel, "The user at the remote computer did not accept the connection.", token);
        return false;
    }

    /// <summary>The unattended login: password proof bound to the channel, then the TOTP code when set up.</summary>
    private static async Task<bool> AuthenticateAsync(SecureChannel channel, IUnattendedVerifier verifier, string caller, CancellationToken token)
    {
        await channel.SendAsync(MessageType.AuthChallenge, MessageCodec.EncodeJson(verifier.CreateChallenge(channel.Binding)), token);
        ChannelMessage? proof = await channel.ReceiveAsync(AnswerTimeout, token);
        if (proof?.Type != MessageType.AuthProof)
        {
            return false;
        }
        if (proof.Body.Length == 0)
        {
            await channel.SendAsync(MessageType.PasswordRequired, token);
            return false;
        }
        if (verifier.TryGetRetryDelay(caller, out TimeSpan wait))
        {
            await RejectLoginAsync(channel, $"Too many failed attempts. Try again in {Math.Ceiling(wait.TotalSeconds)} seconds.", token);
            return false;
        }
        if (!verifier.VerifySignature(caller, channel.Binding, proof.Body))
        {
            await RejectLoginAsync(channel, "The password is not correct.", token);
            return false;
        }
        if (!verifier.RequiresTotp)
        {
            return true;
        }

        await channel.SendAsync(MessageType.TotpRequired, token);
        ChannelMessage? code = await channel.ReceiveAsync(AnswerTimeout, token);
        if (code?.Type != MessageType.TotpCode || !verifier.VerifyTotpCode(caller, MessageCodec.DecodeText(code.Body).Trim()))
        {
            await RejectLoginAsync(channel, "The code is not correct.", token);
            return false;
        }
        return true;
    }

    private static Task RejectAsync(SecureChannel channel, string reason, CancellationToken token) =>
        channel.SendAsync(MessageType.Reject, MessageCodec.EncodeText(reason), token);

    private static Task RejectLoginAsync(SecureChannel channel, string reason, CancellationToken token) =>
        channel.SendAsync(MessageType.AuthFailed, MessageCodec.EncodeText(reason), token);
}
