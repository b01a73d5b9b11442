using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using BrinoRen.Shared;

namespace BrinoRen.Remote;

// The outgoing session: link (direct or relay), secure channel, hello and authentication, then the
// receive and send loops of the other part.
internal sealed partial class ViewerForm
{
    /// <summary>Ends an attempt with a message for the user and the history entry.</summary>
    private sealed class SessionFailure(string message, string? result = null) : Exception(message)
    {
        public string? Result { get; } = result;
    }

    /// <summary>
    /// One connection attempt. Returns the text for a password prompt when the host wants a
    /// (different) password; null when the attempt ended in any other way (already reported).
    /// </summary>
    private async Task<string?> ConnectWithPasswordAsync(string? password)
    {
        var token = _cancellation.Token;
        TcpClient? client = null;
        Stream? stream = null;
        SecureChannel? channel = null;
        // Closing the window (or a timeout below) closes the link, which ends any pending read.
        using var closeLink = CancellationTokenSource.CreateLinkedTokenSource(token);
        using var closeOnCancel = closeLink.Token.Register(() => CloseLink(stream, client));
        try
        {
            ShowStatus($"Connecting to {_targetName} ({RelayProtocol.FormatRemoteId(_targetId)})…");
            (client, stream) = await OpenLinkAsync(token);
            if (closeLink.IsCancellationRequested) return null;

            closeLink.CancelAfter(RelayTimeout);
            channel = await SecureChannel.EstablishAsync(stream, isHost: false, closeLink.Token);
            // The relay vouches for this computer's ID on this very channel (null when it cannot).
            var attestation = _callerIdentity is null ? null
                : await CallerVerification.VerifyAsync(_relayServer, _relayFingerprint, _callerIdentity, channel.Binding, closeLink.Token);
            await channel.SendAsync(MessageType.Hello, MessageCodec.EncodeHello(new HelloMessage
            {
                Name = Environment.MachineName,
                Id = _localId,
                UserName = Environment.UserName,
                Version = AppUpdateChecker.CurrentVersion.ToString(),
                Attestation = attestation
            }), token);
            // Both sides show this code; people compare it to rule out a man in the middle.
            ShowStatus($"Waiting for {_targetName} to accept — verification code {channel.VerificationCode}");

            var (accepted, prompt) = await AuthenticateAsync(channel, password, closeLink);
            if (!accepted) return prompt;

            await RunSessionAsync(channel, stream, client, token);
            return null;
        }
        catch (SessionFailure failure)
        {
            Fail(failure.Message, failure.Result);
            return null;
        }
        catch (Exception) when (token.IsCancellationRequested)
        {
            // The window is closing.
            return null;
        }
        catch (Exception) when (closeLink.IsCancellationRequested)
        {
            Fail($"{_targetName} did not answer in time.", "No answer");
            return null;
        }
        catch (Exception ex)
        {
            if (ex is not (IOException or SocketException or OperationCanceledException or ObjectDisposedException
                or InvalidDataException or JsonException or CryptographicException or AuthenticationException))
                CrashLog.Record("viewer session", ex);
            Fail(Describe(ex));
            return null;
        }
        finally
        {
            _transfers = null;
            _channel = null;
            channel?.Dispose();
            CloseLink(stream, client);
            _videoDecoder?.Dispose();
            _videoDecoder = null;
        }
    }

    /// <summary>Hello answered: accepted, a prompt text, nothing (already reported), or a SessionFailure.</summary>
    private async Task<(bool Accepted, string? Prompt)> AuthenticateAsync(SecureChannel channel, string? password, CancellationTokenSource timeout)
    {
        var token = _cancellation.Token;
        var codeSent = false;
        while (true)
        {
            // The local user on the host may take a while to answer.
            timeout.CancelAfter(AcceptTimeout);
            var message = await channel.ReceiveAsync(timeout.Token)
                ?? throw new SessionFailure($"{_targetName} closed the connection before accepting it.");
            switch (message.Type)
            {
                case MessageType.Accept:
                    timeout.CancelAfter(Timeout.InfiniteTimeSpan);
                    AcceptSession(message.Body, password);
                    return (true, null);
                case MessageType.Reject:
                {
                    var reason = MessageCodec.DecodeText(message.Body);
                    throw new SessionFailure(
                        $"{_targetName} refused the connection." + (reason.Length > 0 ? "\n" + reason : ""),
                        "Refused" + (reason.Length > 0 ? ": " + reason : ""));
                }
                case MessageType.AuthChallenge:
                {
                    var challenge = MessageCodec.DecodeJson<AuthChallengeMessage>(message.Body);
                    // The pin check may wait on a dialog: no timeout meanwhile.
                    timeout.CancelAfter(Timeout.InfiniteTimeSpan);
                    // A refused or invalid host key has already been reported.
                    if (!await HandleAuthChallengeAsync(challenge, channel.Binding)) return (false, null);
                    // No password yet: the empty proof makes the host ask for one.
                    var proof = password is null
                        ? []
                        : UnattendedAuth.ComputeProof(UnattendedAuth.DeriveKey(password,
                            Convert.FromBase64String(challenge.Salt), challenge.Iterations), channel.Binding);
                    await channel.SendAsync(MessageType.AuthProof, proof, token);
                    break;
                }
                case MessageType.PasswordRequired:
                    return (false, $"{_targetName} accepts unattended connections with its access password.");
                case MessageType.AuthFailed:
                {
                    var reason = MessageCodec.DecodeText(message.Body);
                    // A refused one-time code ends the attempt; a refused password asks again.
                    if (codeSent)
                        throw new SessionFailure($"{_targetName} did not accept the code." + (reason.Length > 0 ? "\n" + reason : ""),
                            "Code refused");
                    return (false, reason.Length > 0 ? reason : $"{_targetName} did not accept the password.");
                }
                case MessageType.TotpRequired:
                {
                    timeout.CancelAfter(Timeout.InfiniteTimeSpan);
                    var code = await AcquireSessionTokenAsync();
                    if (code is null) throw new SessionFailure($"No one-time code was entered for {_targetName}.", "Cancelled: no code");
                    codeSent = true;
                    await channel.SendAsync(MessageType.TotpCode, MessageCodec.EncodeText(code), token);
                    break;
                }
            }
        }
    }

    /// <summary>The host accepted: records who it is and what was used.</summary>
    private void AcceptSession(byte[] body, string? password)
    {
        SessionEstablished = true;
        // A host that comes back after a restart ends the wait for it.
        _reconnectDeadline = null;
        if (password is not null) UsedPassword = password;
        Result = "Connected";
        // A host may describe itself in the Accept body (the same shape as Hello).
        if (body.Length == 0) return;
        try
        {
            var host = MessageCodec.DecodeHello(body);
            if (!string.IsNullOrWhiteSpace(host.Name)) RemoteMachineName = host.Name;
            if (!string.IsNullOrWhiteSpace(host.UserName)) RemoteUserName = host.UserName;
        }
        catch (Exception ex) when (ex is JsonException or InvalidDataException) { }
    }

    /// <summary>The session after Accept, until the host leaves, the link drops or the window closes.</summary>
    private async Task RunSessionAsync(SecureChannel channel, Stream stream, TcpClient? client, CancellationToken token)
    {
        var transfers = new FileTransferManager(channel, isHost: false);
        transfers.StatusChanged += (text, _) => Marshal(() => ShowTransfer(text));
        var chat = new ChatSession(channel);
        // A message from the host brings the chat window up (without taking focus).
        chat.LineAdded += line => { if (!line.IsMine) Marshal(() => ShowOrFocusChat(true)); };
        var clipboard = new ClipboardSync(channel, this, _clipboardEnabledByDefault);
        clipboard.StatusChanged += text => Marshal(() => _transferLabel.Text = text);
        var outgoing = NewOutgoingChannel();
        _outgoing = outgoing;
        _transfers = transfers;
        _chat = chat;
        _clipboard = clipboard;
        _channel = channel;
        Marshal(() =>
        {
            _screenGroupButton.Enabled = true;
            _fileGroupButton.Enabled = true;
            _toolsGroupButton.Enabled = true;
            _clipboardButton.Enabled = true;
            _clipboardButton.Text = clipboard.LocalEnabled ? UiText.ClipboardOff : UiText.ClipboardOn;
            // A chat window left from before a host restart belongs to the old session.
            _chatForm?.Close();
        });
        ShowConnected(channel);

        using var sessionEnd = CancellationTokenSource.CreateLinkedTokenSource(token);
        Exception? error = null;
        try
        {
            // The host starts with the saved quality and learns whether clipboard sync is on.
            await channel.SendAsync(MessageType.SetVideoQuality, new[] { (byte)_videoQuality }, token);
            await channel.SendAsync(MessageType.ClipboardState, new[] { (byte)(clipboard.LocalEnabled ? 1 : 0) }, token);
            // H.264 is asked for only where Media Foundation starts here to decode it.
            if (MediaFoundationRuntime.Acquire())
            {
                MediaFoundationRuntime.Release();
                await channel.SendAsync(MessageType.VideoCodecSupported, token);
            }
            var receive = ReceiveLoopAsync(channel, transfers, sessionEnd.Token);
            var send = SendLoopAsync(channel, outgoing, sessionEnd.Token);
            var first = await Task.WhenAny(receive, send);
            // Whichever loop ends first ends the other: the link is closed under it.
            sessionEnd.Cancel();
            outgoing.Writer.TryComplete();
            CloseLink(stream, client);
            error = first.IsCanceled ? new OperationCanceledException() : first.Exception?.GetBaseException();
            try { await Task.WhenAll(receive, send); } catch (Exception) { }
        }
        catch (Exception ex) when (!token.IsCancellationRequested)
        {
            error = ex;
        }
        finally
        {
            _clipboard = null;
            clipboard.Dispose();
            transfers.Dispose();
            Marshal(() => _canvas.InputEnabled = false);
        }

        if (token.IsCancellationRequested) return;
        // The host said it restarts (or was told to): wait for it to come back.
        if (_rebootRequested) ArmRestartWait();
        Fail(error switch
        {
            null => $"{_targetName} ended the session.",
            OperationCanceledException => $"{_targetName} stopped answering.",
            _ => $"The connection to {_targetName} was lost.\n{error.Message}"
        });
    }

    /// <summary>A direct link to the host's own listener when one answers, else the relay.</summary>
    private async Task<(TcpClient Client, Stream Stream)> OpenLinkAsync(CancellationToken token)
    {
        var endpoints = await DirectConnection.GetPeerEndpointsAsync(_relayServer, _relayFingerprint, _targetId, token);
        if (endpoints.Count > 0)
        {
            if (await DirectConnection.TryConnectAsync(endpoints, _targetId, token) is { } direct)
            {
                _route = $"{UiText.DirectKeyword} {direct.Client.Client.RemoteEndPoint}";
                _directNote = "";
                return direct;
            }
            _directNote = "no direct link: the host's network addresses did not answer";
        }
        else _directNote = "";

        var (client, stream) = await RelayConnector.ConnectAsync(_relayServer, _relayFingerprint, token);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(RelayTimeout);
        using var closeOnTimeout = timeout.Token.Register(() => CloseLink(stream, client));
        try
        {
            await RelayProtocol.SendAsync(stream, new RelayMessage
            {
                Op = RelayOps.Connect,
                Target = _targetId,
                Id = _localId
            }, timeout.Token);
            while (true)
            {
                var reply = await RelayProtocol.ReceiveAsync(stream, timeout.Token)
                    ?? throw new IOException("The relay server closed the connection.");
                if (reply.Op == RelayOps.Paired)
                {
                    _route = "relay " + _relayServer;
                    return (client, stream);
                }
                if (reply.Op == RelayOps.Error) throw RelayFailure(reply);
            }
        }
        catch (Exception ex) when (timeout.IsCancellationRequested && !token.IsCancellationRequested && ex is not SessionFailure)
        {
            CloseLink(stream, client);
            throw new SessionFailure($"{_targetName} did not answer in time.", "No answer");
        }
        catch
        {
            CloseLink(stream, client);
            throw;
        }
    }

    private SessionFailure RelayFailure(RelayMessage reply) => reply.Code switch
    {
        RelayErrorCodes.Offline => new($"{_targetName} is offline or not running BrinoRen.", "Offline"),
        RelayErrorCodes.NoAnswer => new($"{_targetName} did not answer.", "No answer"),
        RelayErrorCodes.RateLimited => new("Too many connection attempts; try again in a few minutes.", "Too many attempts"),
        RelayErrorCodes.License => new(string.IsNullOrEmpty(reply.Message) ? "The relay server refused the connection (licence)." : reply.Message!, "Refused by the relay (licence)"),
        _ => new("The relay server refused the connection." + (string.IsNullOrEmpty(reply.Message) ? "" : "\n" + reply.Message), "Refused by the relay")
    };

    private string Describe(Exception ex) => ex switch
    {
        OperationCanceledException => $"{_targetName} did not answer in time.",
        SocketException or AuthenticationException => $"Cannot reach the relay server {_relayServer}.\n{ex.Message}",
        CryptographicException or InvalidDataException or JsonException => $"The connection to {_targetName} could not be secured.\n{ex.Message}",
        _ => $"The connection to {_targetName} was lost.\n{ex.Message}"
    };

    private static void CloseLink(Stream? stream, TcpClient? client)
    {
        try { stream?.Dispose(); } catch (Exception ex) when (ex is IOException or ObjectDisposedException or SocketException) { }
        client?.Dispose();
    }

    /// <summary>Shows an H.264 frame (only where Media Foundation decodes); a decoder that cannot start
    /// is not tried again, and the frame is dropped.</summary>
    private void ShowH264Frame(byte[] body)
    {
        if (_videoFailed) return;
        var size = _canvas.RemoteSize;
        if (size.IsEmpty) return;
        try
        {
            // Runs on the receive loop only, as does the disposal after it.
            if (_videoDecoder is null || _videoDecoder.Width != size.Width || _videoDecoder.Height != size.Height)
            {
                _videoDecoder?.Dispose();
                _videoDecoder = null;
                _videoDecoder = new H264Decoder(size.Width, size.Height);
            }
            var frame = _videoDecoder.Decode(body);
            if (frame is not null) _canvas.ShowFrame(frame);
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException
            or DllNotFoundException or EntryPointNotFoundException)
        {
            _videoFailed = true;
            CrashLog.Record("video decoding", ex);
        }
    }
}
