using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using BrinoRen.Shared;
using BrinoRen.Unattended;

namespace BrinoRen.Remote;

/// <summary>
/// One accepted incoming session. It streams the chosen screen (tiles or a whole JPEG, H.264 where
/// Media Foundation works) with at most one frame waiting for the viewer's ack, injects the
/// viewer's input, and carries chat, clipboard, files, sound, the viewer's screen share and the
/// maintenance requests (block input, restart, Ctrl+Alt+Del, administrator credentials).
/// </summary>
internal sealed class HostSession
{
    /// <summary>
    /// 50 ms between passes caps the stream at about 20 frames a second.
    /// </summary>
    private static readonly TimeSpan FrameInterval = TimeSpan.FromMilliseconds(50);
    /// <summary>Well under the viewer's 20 s idle limit: a still screen sends an empty tile set this often.</summary>
    private static readonly TimeSpan KeepAliveInterval = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan MousePollInterval = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan ActivityNoticeInterval = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan ByeTimeout = TimeSpan.FromSeconds(3);
    private const int VideoBitrate = 4_000_000;

    private readonly SecureChannel _channel;
    private readonly HostSessionOptions _options;
    private readonly IDesktopDispatcher? _desktop;
    private readonly ClipboardSync? _clipboard;
    private readonly CancellationTokenSource _stop = new();
    /// <summary>Cancelled only at teardown, so stopping the session never cuts a message in half.</summary>
    private readonly CancellationTokenSource _sends = new();
    /// <summary>The frame loop takes the slot for each frame it sends; the viewer's FrameAck gives it back.</summary>
    private readonly SemaphoreSlim _frameSlot = new(1, 1);
    private readonly object _gate = new();
    private readonly object _audioGate = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private AudioStreamer? _audio;
    private int _screenIndex;
    /// <summary>
    /// Both flags start true, so the first pass sends ScreenInfo, the screen list and the quality
    /// report.
    /// </summary>
    private bool _screenChanged = true;
    private VideoQuality _quality = VideoQuality.Auto;
    private bool _qualityChanged = true;
    private volatile bool _viewerDecodesVideo;
    private volatile bool _stoppedHere;
    /// <summary>The streamed area in virtual-screen pixels; the viewer's coordinates are relative to it.</summary>
    private Rectangle _area;
    private Point? _lastInjected;

    public HostSession(SecureChannel channel, HostSessionOptions options, IDesktopDispatcher? desktop)
    {
        _channel = channel;
        _options = options;
        _desktop = desktop;
        // IndexOf gives -1 when the primary screen is not in the list. Max turns that into 0,
        // because -1 elsewhere means all screens.
        _screenIndex = Math.Max(0, Array.IndexOf(Screen.AllScreens, Screen.PrimaryScreen));
        Chat = new ChatSession(channel);
        Transfers = new FileTransferManager(channel, isHost: true)
        {
            // Drop points arrive in streamed-area pixels.
            ViewToScreen = point => new Point(point.X + _area.X, point.Y + _area.Y)
        };
        // The clipboard watcher needs a UI thread; a host without one has no clipboard sync.
        if (options.Ui is not null)
        {
            _clipboard = new ClipboardSync(channel, options.Ui, clipboardEnabled: true);
        }
    }

    public ChatSession Chat { get; }

    public FileTransferManager Transfers { get; }

    /// <summary>The viewer started sharing its screen (its size), or changed the shared size.</summary>
    public event Action<int, int>? ShareStarted;

    /// <summary>One frame of the viewer's shared screen; the handler owns the image.</summary>
    public event Action<Image>? ShareFrameReceived;

    public event Action? ShareStopped;

    /// <summary>Ends the session from this side (the session banner's stop).</summary>
    public void Stop()
    {
        // The flag is set before cancelling, so RunAsync already sees it when the loops stop.
        _stoppedHere = true;
        _stop.Cancel();
    }

    /// <summary>The local user closed the shared-screen window: the viewer stops sharing.</summary>
    public void StopShare() => Post(MessageType.ShareStop);

    /// <summary>Runs the session until either side ends it; the result is the line for the history.</summary>
    public async Task<string> RunAsync(CancellationToken cancellationToken)
    {
        using var run = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _stop.Token);
        Task receiving = ReceiveLoopAsync(run.Token);
        Task streaming = StreamScreenAsync(run.Token);
        Task watching = WatchLocalMouseAsync(run.Token);
        // Only receiving and streaming decide the end. The mouse watcher just runs until the run
        // token is cancelled.
        Task first = await Task.WhenAny(receiving, streaming);
        run.Cancel();

        string result;
        // A receive loop that returned normally means the viewer said Bye or closed the
        // connection, so no Bye goes back.
        if (first == receiving && receiving.Status == TaskStatus.RanToCompletion)
        {
            result = "The viewer ended the session.";
        }
        else if (_stoppedHere || cancellationToken.IsCancellationRequested)
        {
            // Bye has its own ByeTimeout token and is sent before _sends is cancelled, so a
            // stalled connection delays teardown by at most 3 s.
            await SayByeAsync();
            result = _stoppedHere ? "You ended the session." : "The session ended.";
        }
        else
        {
            if (first.Exception?.GetBaseException() is { } error && !HostAgent.IsNetworkFailure(error))
            {
                CrashLog.Write("Host session failed", error);
            }
            result = "The connection was lost.";
        }

        // Cancelling _sends aborts any send still in flight. It also stops StartAudio from opening
        // a device from here on.
        _sends.Cancel();
        // A read that is still pending ends when the caller closes the stream; it is only observed.
        _ = receiving.ContinueWith(task => task.Exception, TaskContinuationOptions.OnlyOnFaulted);
        // The loops get at most ByeTimeout to finish. Any still running are left behind, and their
        // faults are observed so none go unobserved.
        await Task.WhenAny(Task.WhenAll(streaming, watching), Task.Delay(ByeTimeout)).ConfigureAwait(false);
        _ = streaming.ContinueWith(task => task.Exception, TaskContinuationOptions.OnlyOnFaulted);
        _ = watching.ContinueWith(task => task.Exception, TaskContinuationOptions.OnlyOnFaulted);

        StopAudio();
        _clipboard?.Dispose();
        Transfers.Dispose();
        return result;
    }

    private async Task SayByeAsync()
    {
        using var timeout = new CancellationTokenSource(ByeTimeout);
        try
        {
            await _channel.SendAsync(MessageType.Bye, timeout.Token);
        }
        catch (Exception ex) when (HostAgent.IsConnectionScopeException(ex))
        {
        }
    }

    // ---------------- Receiving ----------------

    /// <summary>Returns when the viewer says Bye or closes the connection.</summary>
    private async Task ReceiveLoopAsync(CancellationToken token)
    {
        while (true)
        {
            ChannelMessage? message = await _channel.ReceiveAsync(token);
            if (message is null || message.Type == MessageType.Bye)
            {
                return;
            }

            if (await Transfers.HandleIncomingAsync(message)
                || Chat.HandleIncoming(message)
                || (_clipboard?.HandleMessage(message) ?? false))
            {
                continue;
            }

            try
            {
                Dispatch(message);
            }
            catch (Exception ex) when (ex is InvalidDataException or System.Text.Json.JsonException)
            {
                // A malformed body is dropped; the session goes on.
            }
        }
    }

    private void Dispatch(ChannelMessage message)
    {
        byte[] body = message.Body;
        switch (message.Type)
        {
            case MessageType.FrameAck:
                // A stray ack with no frame out is ignored, so the slot never exceeds one.
                if (_frameSlot.CurrentCount == 0)
                {
                    _frameSlot.Release();
                }
                break;
            case MessageType.MouseMove:
            {
                var (x, y) = MessageCodec.DecodePoint(body);
                InjectMouseMove(x, y);
                break;
            }
            case MessageType.MouseButton:
            {
                var (button, down) = MessageCodec.DecodeMouseButton(body);
                uint flags = button switch
                {
                    RemoteMouseButton.Right => down ? NativeMethods.MOUSEEVENTF_RIGHTDOWN : NativeMethods.MOUSEEVENTF_RIGHTUP,
                    RemoteMouseButton.Middle => down ? NativeMethods.MOUSEEVENTF_MIDDLEDOWN : NativeMethods.MOUSEEVENTF_MIDDLEUP,
                    _ => down ? NativeMethods.MOUSEEVENTF_LEFTDOWN : NativeMethods.MOUSEEVENTF_LEFTUP,
                };
                // Button events carry no position. The press lands where the last MouseMove put
                // the cursor.
                InjectMouse(0, 0, flags, 0);
                break;
            }
            case MessageType.MouseWheel:
                // The wheel delta is signed. The unchecked cast keeps its bits in mouseData, so
                // -120 becomes 0xFFFFFF88.
                InjectMouse(0, 0, NativeMethods.MOUSEEVENTF_WHEEL, unchecked((uint)MessageCodec.DecodeWheel(body)));
                break;
            case MessageType.Key:
            {
                var (virtualKey, down, extended) = MessageCodec.DecodeKey(body);
                var input = new NativeMethods.INPUT { type = NativeMethods.INPUT_KEYBOARD };
                input.u.ki.wVk = (ushort)virtualKey;
                input.u.ki.dwFlags = (down ? 0 : NativeMethods.KEYEVENTF_KEYUP) | (extended ? NativeMethods.KEYEVENTF_EXTENDEDKEY : 0);
                Inject(input);
                break;
            }
            case MessageType.VideoQuality:
                // Only defined enum values are accepted. Any other byte leaves the quality as it
                // was.
                if (body.Length >= 1 && Enum.IsDefined(typeof(VideoQuality), body[0]))
                {
                    lock (_gate)
                    {
                        _quality = (VideoQuality)body[0];
                        _qualityChanged = true;
                    }
                }
                break;
            case MessageType.VideoCodecSupported:
                _viewerDecodesVideo = true;
                break;
            case MessageType.SelectScreen:
                if (body.Length >= 4)
                {
                    int index = BitConverter.ToInt32(body, 0);
                    // -1 selects all screens together. Any other index outside the current screen
                    // list is ignored.
                    if (index == -1 || (index >= 0 && index < Screen.AllScreens.Length))
                    {
                        lock (_gate)
                        {
                            _screenIndex = index;
                            _screenChanged = true;
                        }
                    }
                }
                break;
            case MessageType.AudioStart:
                // Start and stop run off the receive loop because opening or closing the device
                // can take time. _audioGate serializes them.
                Task.Run(StartAudio);
                break;
            case MessageType.AudioStop:
                Task.Run(StopAudio);
                break;
            case MessageType.ShareStart:
            {
                var (width, height) = MessageCodec.DecodeSize(body);
                // Sizes outside 1..16384 in either dimension are ignored.
                if (width is > 0 and <= 16384 && height is > 0 and <= 16384)
                {
                    ShareStarted?.Invoke(width, height);
                }
                break;
            }
            case MessageType.ShareFrame:
                if (ScreenStreamer.DecodeImage(body) is { } image)
                {
                    Action<Image>? handler = ShareFrameReceived;
                    if (handler is null)
                    {
                        // With no handler nobody owns the image, so it is disposed here.
                        image.Dispose();
                    }
                    else
                    {
                        handler(image);
                    }
                }
                break;
            case MessageType.ShareStop:
                ShareStopped?.Invoke();
                break;
            case MessageType.BlockInput:
            case MessageType.Reboot:
            case MessageType.SendSas:
            case MessageType.ElevateWithCredentials:
                // Maintenance runs off the receive loop because its callbacks may wait on the UI
                // thread. Lost-connection errors from sending the notice are swallowed.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await RunMaintenanceAsync(message);
                    }
                    catch (Exception ex) when (HostAgent.IsConnectionScopeException(ex))
                    {
                    }
                });
                break;
        }
    }

    // ---------------- Screen ----------------

    private async Task StreamScreenAsync(CancellationToken token)
    {
        using var tiles = new TileEncoder();
        Bitmap? frame = null;
        DesktopDuplicator? duplicator = null;
        H264Encoder? video = null;
        bool videoTried = false;
        bool streaming = false;
        long lastSent = _clock.ElapsedMilliseconds;
        try
        {
            while (true)
            {
                token.ThrowIfCancellationRequested();
                // The wait gives up after KeepAliveInterval, so an unacknowledged frame never
                // silences the host for longer than that.
                if (!await _frameSlot.WaitAsync(KeepAliveInterval, token))
                {
                    // The viewer is still drawing the last frame; an empty tile set keeps its idle
                    // limit from running out (tile sets with no tiles are not acknowledged).
                    if (video is null)
                    {
                        // Only tile mode sends this. In video mode nothing goes out while a frame
                        // is unacknowledged.
                        await SendAsync(MessageType.FrameTiles, tiles.KeyframeDims());
                    }
                    continue;
                }

                bool sent = false;
                try
                {
                    if (TakeScreenChange(out int index, out Rectangle area) || frame is null)
                    {
                        // Everything sized for the old area is rebuilt. Clearing videoTried lets
                        // the encoder be recreated at the new size on this same pass.
                        frame?.Dispose();
                        duplicator?.Dispose();
                        video?.Dispose();
                        video = null;
                        videoTried = false;
                        frame = new Bitmap(area.Width, area.Height, PixelFormat.Format24bppRgb);
                        // All screens together are only ever captured with GDI.
                        duplicator = index >= 0 ? OnDesktop(() => DesktopDuplicator.TryCreate(area)) : null;
                        tiles.Reset();
                        _area = area;
                        // ScreenInfo goes out before any frame of the new size, so the viewer
                        // knows the dimensions first.
                        await SendAsync(MessageType.ScreenInfo, MessageCodec.EncodeSize(area.Width, area.Height));
                        await SendAsync(MessageType.ScreenList, MessageCodec.EncodeJson(ListScreens(index)));
                    }

                    if (TakeQualityChange(out VideoQuality quality))
                    {
                        var (jpegQuality, refine, score) = Settings(quality);
                        tiles.Quality = jpegQuality;
                        tiles.Refine = refine;
                        tiles.Reset();
                        // The viewer shows which mode the automatic setting runs in.
                        await SendAsync(MessageType.VideoQuality, [(byte)quality, score]);
                    }

                    if (_viewerDecodesVideo && !videoTried)
                    {
                        videoTried = true;
                        // The encoder is tried once per area. If creation fails, streaming stays
                        // on tiles until the next screen change.
                        video = TryCreateVideo(frame.Width, frame.Height);
                    }

                    // Keep-alives are due only after the first frame has gone out.
                    bool keepAliveDue = streaming && _clock.ElapsedMilliseconds - lastSent >= (long)KeepAliveInterval.TotalMilliseconds;
                    // H.264 re-encodes an unchanged screen as its keep-alive (a tiny frame).
                    if (Capture(frame, duplicator) || (video is not null && keepAliveDue))
                    {
                        if (video is not null)
                        {
                            byte[] encoded = video.Encode(frame);
                            // An empty encoder output sends nothing, and the finally below returns
                            // the slot.
                            if (encoded.Length > 0)
                            {
                                await SendAsync(MessageType.VideoFrame, encoded);
                                sent = true;
                            }
                        }
                        else
                        {
                            var (keyframe, payload) = tiles.Encode(frame);
                            if (payload is not null)
                            {
                                await SendAsync(keyframe ? MessageType.Frame : MessageType.FrameTiles, payload);
                                sent = true;
                            }
                        }
                    }
                }
                finally
                {
                    // No ack will come for a frame that was not sent, so the slot is given back
                    // here. This includes the case where a send or capture threw.
                    if (!sent)
                    {
                        _frameSlot.Release();
                    }
                }

                if (sent)
                {
                    streaming = true;
                    lastSent = _clock.ElapsedMilliseconds;
                }
                else if (video is null && streaming && _clock.ElapsedMilliseconds - lastSent >= (long)KeepAliveInterval.TotalMilliseconds)
                {
                    await SendAsync(MessageType.FrameTiles, tiles.KeyframeDims());
                    lastSent = _clock.ElapsedMilliseconds;
                }

                await Task.Delay(FrameInterval, token);
            }
        }
        finally
        {
            video?.Dispose();
            duplicator?.Dispose();
            frame?.Dispose();
        }
    }

    /// <summary>JPEG quality, refinement and the level reported back, per viewer choice.</summary>
    private static (int Quality, RefineMode Refine, byte Score) Settings(VideoQuality quality) => quality switch
    {
        VideoQuality.Fast => (40, RefineMode.Off, 80),
        VideoQuality.High => (85, RefineMode.Png, 40),
        VideoQuality.Balanced => (65, RefineMode.Jpeg, 60),
        _ => (60, RefineMode.Jpeg, 60),
    };

    /// <summary>
    /// True when the selection changed or the selected screen's size or place did; area is the
    /// rectangle to stream now.
    /// </summary>
    private bool TakeScreenChange(out int index, out Rectangle area)
    {
        Screen[] screens = Screen.AllScreens;
        lock (_gate)
        {
            // The selected screen is gone, so the primary is selected and a rebuild forced. -1
            // always passes this check.
            if (_screenIndex >= screens.Length)
            {
                _screenIndex = Math.Max(0, Array.IndexOf(screens, Screen.PrimaryScreen));
                _screenChanged = true;
            }
            index = _screenIndex;
            area = index < 0 ? SystemInformation.VirtualScreen : screens[index].Bounds;
            // Comparing with _area also rebuilds when the same screen changes resolution or
            // position.
            bool changed = _screenChanged || area != _area;
            _screenChanged = false;
            return changed;
        }
    }

    private bool TakeQualityChange(out VideoQuality quality)
    {
        lock (_gate)
        {
            quality = _quality;
            bool changed = _qualityChanged;
            _qualityChanged = false;
            return changed;
        }
    }

    private static ScreenListMessage ListScreens(int current) => new()
    {
        Screens = Screen.AllScreens
            .Select((screen, i) => new ScreenEntry { Index = i, Name = screen.DeviceName, Width = screen.Bounds.Width, Height = screen.Bounds.Height })
            .ToList(),
        Current = current
    };

    /// <summary>True when <paramref name="frame"/> holds a new capture.</summary>
    private bool Capture(Bitmap frame, DesktopDuplicator? duplicator)
    {
        Rectangle area = _area;
        try
        {
            return OnDesktop(() =>
            {
                // Duplication reports "no change" as false; only a lost duplication falls back to GDI.
                if (duplicator is not null)
                {
                    if (duplicator.CaptureFrame(frame))
                    {
                        return true;
                    }
                    // A live duplicator with no new frame means no change. A dead one falls
                    // through to GDI for this and every later frame.
                    if (duplicator.IsAlive)
                    {
                        return false;
                    }
                }

                ScreenCapturer.Capture(area, frame);
                return true;
            });
        }
        catch (Exception ex) when (ex is Win32Exception or ExternalException)
        {
            // The desktop cannot be read right now (e.g. a secure desktop); try again next frame.
            return false;
        }
    }

    private static H264Encoder? TryCreateVideo(int width, int height)
    {
        try
        {
            return new H264Encoder(width, height, VideoBitrate);
        }
        catch (Exception ex) when (ex is InvalidOperationException or COMException or DllNotFoundException or EntryPointNotFoundException)
        {
            // No Media Foundation: tiles it is.
            return null;
        }
    }

    // ---------------- Input ----------------

    private void InjectMouseMove(int x, int y)
    {
        Rectangle area = _area;
        Rectangle desktop = SystemInformation.VirtualScreen;
        // The clamp keeps injected points inside the streamed area. Max(0, …) keeps the upper
        // bound valid when the area is empty.
        int screenX = area.X + Math.Clamp(x, 0, Math.Max(0, area.Width - 1));
        int screenY = area.Y + Math.Clamp(y, 0, Math.Max(0, area.Height - 1));
        _lastInjected = new Point(screenX, screenY);
        // The virtual desktop can start at negative coordinates, so positions are made relative to
        // its origin before normalizing.
        InjectMouse(Normalize(screenX - desktop.X, desktop.Width), Normalize(screenY - desktop.Y, desktop.Height),
            NativeMethods.MOUSEEVENTF_MOVE | NativeMethods.MOUSEEVENTF_ABSOLUTE | NativeMethods.MOUSEEVENTF_VIRTUALDESK, 0);
    }

    /// <summary>Absolute coordinates run 0..65535 across the virtual desktop.</summary>
    private static int Normalize(int pixel, int size) => size <= 1 ? 0 : (int)Math.Round(pixel * 65535.0 / (size - 1));

    /// <summary>
    /// Positions are in the 0..65535 absolute range or zero; wheel and button events send no
    /// movement.
    /// </summary>
    private void InjectMouse(int dx, int dy, uint flags, uint data)
    {
        var input = new NativeMethods.INPUT { type = NativeMethods.INPUT_MOUSE };
        input.u.mi.dx = dx;
        input.u.mi.dy = dy;
        input.u.mi.dwFlags = flags;
        input.u.mi.mouseData = data;
        Inject(input);
    }

    private void Inject(NativeMethods.INPUT input) =>
        OnDesktop(() => NativeMethods.SendInput(1, [input], Marshal.SizeOf<NativeMethods.INPUT>()));

    /// <summary>Tells the viewer when someone moves this computer's mouse (not the injected moves).</summary>
    private async Task WatchLocalMouseAsync(CancellationToken token)
    {
        Point? previous = null;
        long lastNotice = 0;
        while (true)
        {
            await Task.Delay(MousePollInterval, token);
            Point position = OnDesktop(() => Cursor.Position);
            // A cursor within 2 px of the last injected point counts as the viewer's own move, not
            // local activity.
            bool injected = _lastInjected is { } target && Math.Abs(target.X - position.X) <= 2 && Math.Abs(target.Y - position.Y) <= 2;
            // The first poll has no previous position. After that, at most one notice goes out per
            // ActivityNoticeInterval.
            if (previous is { } last && last != position && !injected
                && _clock.ElapsedMilliseconds - lastNotice >= (long)ActivityNoticeInterval.TotalMilliseconds)
            {
                lastNotice = _clock.ElapsedMilliseconds;
                await SendAsync(MessageType.UserMouseActivity);
            }
            previous = position;
        }
    }

    // ---------------- Sound ----------------

    private void StartAudio()
    {
        // Start and stop are serialized, so a stop (or the teardown, which cancels _sends first)
        // that arrives while the device opens still ends this capture.
        lock (_audioGate)
        {
            if (_audio is not null || _sends.IsCancellationRequested)
            {
                return;
            }

            var audio = new AudioStreamer();
            audio.PacketReady += packet =>
            {
                // Runs on the capture thread: sending in order keeps the packets in order.
                try
                {
                    // Blocking here holds back the next packet until this one is sent, which keeps
                    // them in order.
                    SendAsync(MessageType.AudioData, packet).GetAwaiter().GetResult();
                }
                catch (Exception ex) when (HostAgent.IsConnectionScopeException(ex))
                {
                }
            };
            audio.Start();
            // On a failed start _audio stays null, so a later AudioStart can try again.
            if (!audio.IsRunning)
            {
                audio.Dispose();
                Post(MessageType.Notice, MessageCodec.EncodeText("Sound is unavailable on the remote computer."));
                return;
            }

            // StatusChanged is hooked only once the capture is running and kept.
            audio.StatusChanged += text => Post(MessageType.Notice, MessageCodec.EncodeText(text));
            _audio = audio;
        }
        Post(MessageType.AudioFormat, MessageCodec.EncodeSize(AudioStreamer.SampleRate, AudioStreamer.Channels));
    }

    private void StopAudio()
    {
        AudioStreamer? audio;
        lock (_audioGate)
        {
            audio = _audio;
            // The streamer is detached under the lock but disposed outside it.
            _audio = null;
        }
        audio?.Dispose();
    }

    // ---------------- Maintenance ----------------

    private async Task RunMaintenanceAsync(ChannelMessage message)
    {
        string notice;
        bool restarting = false;
        switch (message.Type)
        {
            case MessageType.BlockInput:
            {
                bool block = message.Body.Length > 0 && message.Body[0] != 0;
                // OnUi returns false when the callback fails, which selects the "could not be
                // blocked" notice.
                notice = _options.BlockInput is not { } blockInput ? "Blocking input is not available on the remote computer."
                    : OnUi(() => blockInput(block)) ? (block ? "The remote computer's mouse and keyboard are blocked." : "The remote computer's mouse and keyboard are unblocked.")
                    : "The remote computer's input could not be blocked.";
                break;
            }
            case MessageType.Reboot:
                // restarting is true only when a Reboot callback exists and returned true.
                restarting = _options.Reboot is { } reboot && OnUi(reboot);
                notice = _options.Reboot is null ? "Restarting is not available on the remote computer."
                    : restarting ? "The remote computer is restarting." : "The remote computer could not be restarted.";
                break;
            case MessageType.SendSas:
                notice = _options.SendSas is not { } sendSas ? "Ctrl+Alt+Del is not available on the remote computer."
                    : OnUi(sendSas) ? "Ctrl+Alt+Del was sent." : "Ctrl+Alt+Del could not be sent.";
                break;
            default:
            {
                var credentials = MessageCodec.DecodeJson<CredentialsMessage>(message.Body);
                if (_options.ElevateWithCredentials is not { } elevate)
                {
                    notice = "Administrator sign-in is not available on the remote computer.";
                    break;
                }
                var (ok, error) = OnUi(() => elevate(credentials.User, credentials.Password));
                restarting = ok;
                notice = ok ? "The remote program restarts with administrator rights." : error;
                break;
            }
        }

        await SendAsync(MessageType.Notice, MessageCodec.EncodeText(notice));
        if (restarting)
        {
            // HostRestarting follows the notice, so the viewer has the reason before the host goes
            // away.
            await SendAsync(MessageType.HostRestarting);
        }
    }

    /// <summary>Runs a maintenance callback on the options' UI thread when one is set.</summary>
    private T OnUi<T>(Func<T> action)
    {
        try
        {
            // Invoke is used only off the UI thread. With no UI, the callback runs on the calling
            // thread.
            return _options.Ui is { InvokeRequired: true } ui ? (T)ui.Invoke(action, null)! : action();
        }
        catch (Exception ex) when (ex is InvalidOperationException or ObjectDisposedException or Win32Exception)
        {
            CrashLog.Write("Host maintenance request failed", ex);
            return default!;
        }
    }

    // ---------------- Helpers ----------------

    private T OnDesktop<T>(Func<T> action) => _desktop is null ? action() : _desktop.EvaluateOnDesktop(action);

    /// <summary>
    /// Sends use _sends rather than the run token, so ending the loops never cuts a message in
    /// half.
    /// </summary>
    private Task SendAsync(MessageType type, byte[]? body = null) => _channel.SendAsync(type, body ?? [], _sends.Token);

    /// <summary>Sends in the background; a connection that is gone is ignored.</summary>
    private void Post(MessageType type, byte[]? body = null) => _ = Task.Run(async () =>
    {
        try
        {
            await SendAsync(type, body);
        }
        catch (Exception ex) when (HostAgent.IsConnectionScopeException(ex))
        {
        }
    });
}
