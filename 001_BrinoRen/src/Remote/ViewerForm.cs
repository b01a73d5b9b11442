/*
 * Runs the viewer window of a remote session. It builds grouped toolbar dropdowns over a canvas
 * and a status strip, then starts connecting on a background task once the window is first shown.
 * ReceiveLoopAsync offers each incoming message first to file transfers, chat and clipboard, then
 * handles frames, screen lists, audio and host notices, with UI work posted through Marshal.
 * Canvas input goes into a bounded channel that SendLoopAsync drains in order, and mouse moves are
 * merged through a shared PendingMove guarded by _moveGate. Fail either parks the session for a
 * retry while a restarting host is still expected before _reconnectDeadline, or sets Result, shows
 * the message and closes the window.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows.Forms;
using BrinoRen.Shared;
using BrinoRen.UI;
using BrinoRen.Unattended;
using PathLib = System.IO.Path;

namespace BrinoRen.Remote;

/// <summary>Client window showing the remote screen and forwarding mouse/keyboard input.</summary>
internal sealed partial class ViewerForm : Form
{
    /// <summary>Send-side mouse-move record: points moved since the last send collapse into this.</summary>
    private sealed class PendingMove
    {
        /// <summary>
        /// Written by the UI thread while the move is still queued, and read by the send loop when
        /// it sends; both sides hold _moveGate.
        /// </summary>
        public int X;
        public int Y;
    }

    /// <summary>
    /// The queue is capped at 500 items and has only one reader, the send loop. When it is full,
    /// DropOldest discards the oldest queued item, so TryWrite still succeeds and the newest input
    /// is kept.
    /// </summary>
    static Channel<(MessageType Type, byte[]? Body, PendingMove? Move)> NewOutgoingChannel() =>
        Channel.CreateBounded<(MessageType, byte[]?, PendingMove?)>(new BoundedChannelOptions(500)
        {
            SingleReader = true,
            FullMode = BoundedChannelFullMode.DropOldest
        });

    private static readonly TimeSpan RelayTimeout = TimeSpan.FromSeconds(45);
    private static readonly TimeSpan AcceptTimeout = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Passed to each ReceiveAsync call in the receive loop as its idle limit.
    /// </summary>
    private static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(20);
    /// <summary>
    /// How long a restarting host is waited for once ArmRestartWait sets the deadline; the final
    /// failure message also quotes it in whole minutes.
    /// </summary>
    private static readonly TimeSpan RestartWait = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan DirectAnswerTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan DirectPunchTimeout = TimeSpan.FromSeconds(8);

    private readonly string _relayServer;
    /// <summary>
    /// Null means no password is known yet; ConnectAsync replaces it with whatever the user enters
    /// at the prompt.
    /// </summary>
    private string? _password;
    private readonly string _relayFingerprint;
    private readonly string _targetId;
    private readonly string _targetName;
    private readonly string _localId;
    private readonly string _recordingFolder;
    private readonly CallerIdentity? _callerIdentity;
    private readonly IHostKeyStore? _hostKeys;
    private readonly bool _clipboardEnabledByDefault;
    /// <summary>
    /// The current mode; the first byte of a host SetVideoQuality report must match it, or
    /// ApplyScreenStatus ignores the report.
    /// </summary>
    private VideoQuality _videoQuality;
    public event Action<VideoQuality>? VideoQualityChanged;
    /// <summary>
    /// ShowConnected searches this for UiText.DirectKeyword to choose between the local and relay
    /// labels.
    /// </summary>
    private string _route = "";
    private readonly RemoteCanvas _canvas = new() { Dock = DockStyle.Fill };
    private readonly Label _statusLabel = new()
    {
        Dock = DockStyle.Top,
        Height = 30,
        TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
        Padding = new Padding(14, 0, 14, 0),
        BackColor = Theme.Sidebar,
        ForeColor = Theme.TextMuted,
        Font = Theme.Small
    };
    private readonly FlowLayoutPanel _toolbar = new()
    {
        Dock = DockStyle.Top,
        AutoSize = true,
        WrapContents = false,
        Padding = new Padding(10, 8, 10, 8),
        BackColor = Theme.Background
    };
    private readonly ModernButton _shareButton = new(UiText.ShareScreen, ButtonKind.Secondary, UiText.QualityHint) { Enabled = false };
    private readonly ModernButton _screenButton = new(UiText.AllDisplays, ButtonKind.Secondary, UiText.MonitorHint) { Enabled = false };
    private readonly ModernButton _clipboardButton = new(UiText.ClipboardOff, ButtonKind.Secondary, UiText.ClipboardHint) { Enabled = false };
    private readonly ContextMenuStrip _screenMenu = new();
    private readonly ModernButton _qualityButton = new(UiText.Quality, ButtonKind.Secondary, UiText.QualityHint);
    private readonly ContextMenuStrip _qualityMenu = new();
    private readonly ContextMenuStrip _actionsMenu = new();
    private readonly ToolStripMenuItem _blockInputItem = new(UiText.BlockRemote) { CheckOnClick = true };
    private readonly ToolStripMenuItem _recordItem = new(UiText.RecordSession) { CheckOnClick = true };
    private readonly ToolStripMenuItem _actualSizeItem = new(UiText.ActualSize) { CheckOnClick = true };
    private readonly ToolStripMenuItem _audioItem = new(UiText.HostSound) { CheckOnClick = true };
    /// <summary>
    /// Guards _audioPlayer, which the UI thread (StopAudio) and the receive loop (StartAudio,
    /// packet delivery) both touch.
    /// </summary>
    private readonly object _audioLock = new();
    private AudioPlayer? _audioPlayer;

    // Session tools grouped into three dropdowns (screen / file / tools).
    private readonly ModernButton _screenGroupButton = new(UiText.Screen, ButtonKind.Secondary, UiText.MonitorHint) { Enabled = false };
    private readonly ModernButton _fileGroupButton = new(UiText.Files, ButtonKind.Secondary, UiText.FilesHint) { Enabled = false };
    private readonly ModernButton _toolsGroupButton = new(UiText.ToolsGroup, ButtonKind.Secondary, UiText.ToolsGroupHint) { Enabled = false };
    private readonly ContextMenuStrip _screenGroupMenu = new();
    private readonly ContextMenuStrip _fileGroupMenu = new();
    private readonly ToolStripMenuItem _monitorMenuItem = new(UiText.Monitor);
    private readonly ToolStripMenuItem _qualityMenuItem = new(UiText.QualityMenu);
    private readonly Label _transferLabel = new()
    {
        AutoSize = true,
        ForeColor = Theme.TextMuted,
        Font = Theme.Small,
        Margin = new Padding(8, 10, 0, 0),
        Text = UiText.OneWayMode
    };
    private readonly CancellationTokenSource _cancellation = new();
    /// <summary>
    /// Holds the red user-activity warning for 3.5 seconds; while this timer is enabled, ShowStatus
    /// stores new text without displaying it.
    /// </summary>
    private readonly System.Windows.Forms.Timer _userActivityTimer = new() { Interval = 3500 };
    /// <summary>
    /// One-shot timer that returns the highlighted transfer label to its muted style.
    /// </summary>
    private readonly System.Windows.Forms.Timer _transferFadeTimer = new() { Interval = 4000 };
    private readonly Font _transferActiveFont = new(Theme.Small, FontStyle.Bold);
    private readonly Lock _moveGate = new();
    /// <summary>
    /// The mouse move that is queued but not yet sent; null means the next move must queue a fresh
    /// item.
    /// </summary>
    private PendingMove? _pendingMove;
    private string _statusText = "";
    private readonly ToolTip _statusTip = new() { InitialDelay = 300, AutoPopDelay = 20000 };
    /// <summary>How this session is actually reaching the host (if it did not come up direct) — shown on hover.</summary>
    private string _directNote = "";
    private Color _statusBackColor = Theme.Sidebar;
    private Color _statusForeColor = Theme.TextMuted;
    /// <summary>
    /// Written by SendInput and SendMouseMove and drained by SendLoopAsync.
    /// </summary>
    private Channel<(MessageType Type, byte[]? Body, PendingMove? Move)> _outgoing = NewOutgoingChannel();
    private FileTransferManager? _transfers;
    private ClipboardSync? _clipboard;
    private SessionRecorder? _recorder;
    private SecureChannel? _channel;
    private CancellationTokenSource? _shareCancellation;
    private ShareNotice? _shareNotice;
    private ScreenListMessage? _screens;
    private FileManagerForm? _fileManager;
    private ChatSession? _chat;
    private ChatForm? _chatForm;
    private bool _rebootRequested;
    /// <summary>
    /// While this is set and still in the future, Fail parks the session instead of closing it.
    /// OnCredentials sets it to three minutes; ArmRestartWait sets it only if it is unset.
    /// </summary>
    private DateTime? _reconnectDeadline;
    /// <summary>
    /// Fail sets this when it parks the session; ConnectAsync clears it before each attempt and
    /// checks it afterwards.
    /// </summary>
    private bool _retryPending;
    // Video decoded on this machine.
    private H264Decoder? _videoDecoder;
    private bool _videoFailed;
    /// <summary>
    /// Volatile because a connecting task sets it and the receive loop reads it; a DirectAnswer
    /// message completes it with the message body.
    /// </summary>
    private volatile TaskCompletionSource<byte[]?>? _directAnswer;

    public bool SessionEstablished { get; private set; }

    public string TargetName => _targetName;

    public string? RemoteMachineName { get; private set; }
    public string? RemoteUserName { get; private set; }

    public string? UsedPassword { get; private set; }

    public bool RememberPassword { get; private set; }

    /// <summary>How the session ended, as shown to the user.</summary>
    public string Result { get; private set; } = UiText.SessionResultNone;

    public ViewerForm(string relayServer, string targetId, string targetName, string localId,
        string? savedPassword = null, string relayFingerprint = "", VideoQuality videoQuality = VideoQuality.Auto,
        string recordingFolder = "", bool clipboardEnabledByDefault = false,
        CallerIdentity? callerIdentity = null, IHostKeyStore? hostKeys = null)
    {
        _callerIdentity = callerIdentity;
        _hostKeys = hostKeys;
        _videoQuality = videoQuality;
        _relayFingerprint = relayFingerprint;
        // The store hands back "" for a machine without a saved password.
        _password = string.IsNullOrEmpty(savedPassword) ? null : savedPassword;
        // Remembering starts switched on only when a saved password was supplied.
        RememberPassword = _password is not null;
        _recordingFolder = string.IsNullOrWhiteSpace(recordingFolder) ? SessionRecorder.DefaultFolder : recordingFolder;
        _clipboardEnabledByDefault = clipboardEnabledByDefault;
        _relayServer = relayServer;
        _targetId = targetId;
        _targetName = targetName;
        _localId = localId;
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = $"{targetName} ({RelayProtocol.FormatRemoteId(targetId)}) — {UiText.AppName}";
        Theme.Style(this, dark: false);
        // An elevated viewer shows the degraded-session note in place of the one-way mode text.
        if (IsElevated())
        {
            _transferLabel.Text = UiText.SessionDegradedMixedElevation;
        }
        // S scales sizes designed for 96 DPI; at 144 DPI, S(1280) = 1280 * 144 / 96 = 1920.
        ClientSize = new Size(S(1280), S(760));
        MinimumSize = new Size(S(480), S(320));
        // The field initializers used unscaled pixel values, so padding and margin are set again
        // through S here.
        _toolbar.Padding = new Padding(S(10), S(8), S(10), S(8));
        _transferLabel.Margin = new Padding(S(8), S(10), 0, 0);
        StartPosition = FormStartPosition.CenterScreen;

        // Input is forwarded by the canvas itself; previewing keys here would send them twice.
        KeyPreview = false;

        BuildQualityMenu();
        _monitorMenuItem.DropDown = _screenMenu;
        _qualityMenuItem.DropDown = _qualityMenu;
        // Checking Actual Size turns stretching off on the canvas.
        _actualSizeItem.Click += (_, _) => SetActualSize(_actualSizeItem.Checked);
        _screenGroupMenu.Items.Add(_monitorMenuItem);
        _screenGroupMenu.Items.Add(_qualityMenuItem);
        _screenGroupMenu.Items.Add(new ToolStripSeparator());
        _screenGroupMenu.Items.Add(_actualSizeItem);
        // Each group dropdown opens just below its button, offset by the button's height.
        _screenGroupButton.Click += (_, _) => _screenGroupMenu.Show(_screenGroupButton, new Point(0, _screenGroupButton.Height));
        _fileGroupMenu.Items.Add(UiText.FileManager, null, (_, _) => OpenFileManager());
        _fileGroupMenu.Items.Add(UiText.SendFile, null, (_, _) => AddFiles());
        _fileGroupMenu.Items.Add(new ToolStripSeparator());
        _fileGroupMenu.Items.Add(UiText.WinFolder, null,
            (_, _) => FileTransferManager.OpenReceiveFolder());
        _fileGroupButton.Click += (_, _) => _fileGroupMenu.Show(_fileGroupButton, new Point(0, _fileGroupButton.Height));
        _actionsMenu.Items.Add(UiText.Chat, null, (_, _) => ShowOrFocusChat(true));
        _audioItem.Click += (_, _) => OnAudio();
        _actionsMenu.Items.Add(_audioItem);
        _actionsMenu.Items.Add(UiText.ShareMyScreen, null, (_, _) => ToggleScreenShare());
        _actionsMenu.Items.Add(UiText.HostServices, null, (_, _) => SendSignal(MessageType.OpenAgentAccountSettings, Array.Empty<byte>()));
        _actionsMenu.Items.Add(new ToolStripSeparator());
        _actionsMenu.Items.Add(_blockInputItem);
        _actionsMenu.Items.Add(_recordItem);
        _actionsMenu.Items.Add(UiText.OpenRecordingsFolder, null, (_, _) => OpenRecordingFolder());
        _actionsMenu.Items.Add(new ToolStripSeparator());
        _actionsMenu.Items.Add(UiText.AdminLogin, null, (_, _) => OnCredentials());
        _actionsMenu.Items.Add(UiText.RestartHost, null, (_, _) => OnReboot());
        _toolsGroupButton.Click += (_, _) => _actionsMenu.Show(_toolsGroupButton, new Point(0, _toolsGroupButton.Height));

        // Clipboard toggle outside the tools dropdown — reachable in one click.
        _clipboardButton.Click += (_, _) => ToggleClipboard();
        // CheckOnClick has already flipped the item when Click runs, so the single byte sent (1 or
        // 0) is the new state.
        _blockInputItem.Click += (_, _) => SendSignal(MessageType.SetBlockInput,
            [(byte)(_blockInputItem.Checked ? 1 : 0)]);
        _recordItem.Click += (_, _) => SetRecording(_recordItem.Checked);

        _toolbar.Controls.AddRange([
            _screenGroupButton,
            _fileGroupButton,
            _toolsGroupButton,
            _clipboardButton,
            _transferLabel
        ]);

        _userActivityTimer.Tick += (_, _) => ReleaseUserWarning();
        // Stopping first makes this a one-shot fade back to the muted style.
        _transferFadeTimer.Tick += (_, _) =>
        {
            _transferFadeTimer.Stop();
            _transferLabel.ForeColor = Theme.TextMuted;
            _transferLabel.Font = Theme.Small;
        };

        // Z-order: the Fill canvas is added before the top-docked tool/status strips.
        Controls.Add(_canvas);
        Controls.Add(_toolbar);
        Controls.Add(_statusLabel);
        // Files dropped on the window are sent to the host; dropped on the canvas they carry the remote point.
        AllowDrop = true;
        _canvas.AllowDrop = true;
        // The form and the canvas share the same handlers; MapDropPoint decides whether a drop
        // counts as landing on the remote picture.
        _canvas.DragEnter += OnDragEnter;
        _canvas.DragDrop += OnCanvasDragDrop;
        DragEnter += OnDragEnter;
        DragDrop += OnCanvasDragDrop;

        // Every input event passes through SendInput or SendMouseMove, which drop it while the
        // canvas has input disabled.
        _canvas.RemoteMouseMove += (x, y) => SendMouseMove(x, y);
        _canvas.RemoteMouseButtonChanged += (button, press) => SendMouseButton(button, press);
        _canvas.RemoteMouseWheel += delta => SendWheel(delta);
        _canvas.RemoteKey += (virtualKey, isKeyUp, extended) => SendKey(virtualKey, isKeyUp, extended);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // The connection runs on the thread pool without being awaited; everything it changes in
        // the UI goes through Marshal.
        _ = Task.Run(ConnectAsync);
    }

    protected override void OnDeactivate(EventArgs e)
    {
        base.OnDeactivate(e);
        // Release the modifiers so none stays held down on the host once focus leaves.
        foreach (var key in new[] { Keys.ShiftKey, Keys.ControlKey, Keys.Menu, Keys.LWin, Keys.RWin })
            SendKey((int)key, false, false);
    }

    private void OnRecordingStopped(SessionRecorder recorder, string? error)
    {
        // A failure reported by a recorder that has already been replaced or stopped is ignored.
        if (!ReferenceEquals(_recorder, recorder)) return;
        _recorder = null;
        _recordItem.Checked = false;
        recorder.Dispose();
        _transferLabel.Text = UiText.RecordingStoppedPrefix + error;
        _chat?.SendSystemLocalAsync(UiText.RecordingStoppedChat, CancellationToken.None);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        NativeMethods.EnableClipboardChainOptOut(Handle);
        // The canvas handle is forced into existence so that both the form and the canvas can be
        // opted out.
        if (!_canvas.IsHandleCreated) _canvas.CreateControl();
        NativeMethods.EnableClipboardChainOptOut(_canvas.Handle);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // The activity timer, share and audio stop first; cancelling the session token then ends
        // the loops and also cancels the linked share token.
        _userActivityTimer.Stop();
        StopScreenShare(false);
        StopAudio();
        _cancellation.Cancel();
        base.OnFormClosing(e);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // These are released only after closing, since the timers' handlers and the label font are
        // in use until then.
        _userActivityTimer.Dispose();
        _transferFadeTimer.Dispose();
        _transferActiveFont.Dispose();
        base.OnFormClosed(e);
    }

    // ---------------- Screen share ----------------

    /// <summary>Starts a share, or stops the one in progress.</summary>
    private void ToggleScreenShare()
    {
        // A non-null share token is what marks a share as running.
        if (_shareCancellation is not null)
        {
            StopScreenShare(true);
            return;
        }
        StartScreenShare();
    }

    /// <summary>Starts sending the local screen as H.264.</summary>
    private void StartScreenShare()
    {
        var channel = _channel;
        // Does nothing without a live channel, or when a share is already running.
        if (channel is null || _shareCancellation is not null) return;
        // Linked to the session token, so closing the window also stops the share.
        var localCancellation = CancellationTokenSource.CreateLinkedTokenSource(_cancellation.Token);
        _shareCancellation = localCancellation;
        // Keep this window out of the capture while sharing.
        NativeMethods.SetWindowDisplayAffinity(Handle, 17u);
        // The notice's stop action also tells the host.
        _shareNotice = new ShareNotice(_targetName, () => StopScreenShare(true));
        _shareNotice.Show();
        _shareButton.Text = UiText.StopSharing;
        _transferLabel.Text = UiText.SharingScreenLabel;
        var sessionToken = _cancellation.Token;
        // The stream receives both tokens: the share token stops frame capture, while sends run
        // under the session token.
        _ = Task.Run(() => SendH264Async(channel, localCancellation.Token, sessionToken));
    }

    /// <summary>Stops the share; optionally tells the host.</summary>
    private void StopScreenShare(bool notifyHost)
    {
        var shareCancellation = _shareCancellation;
        // Clearing the field before cancelling makes a second call return here, so the host is
        // notified only once.
        if (shareCancellation is null) return;
        _shareCancellation = null;
        shareCancellation.Cancel();
        // The affinity is restored only while the handle exists, because closing can reach this
        // after the handle is gone.
        if (IsHandleCreated) NativeMethods.SetWindowDisplayAffinity(Handle, 0u);
        _shareNotice?.Close();
        _shareNotice = null;
        _shareButton.Text = UiText.ShareScreen;
        if (notifyHost)
        {
            var channel = _channel;
            if (channel is not null)
            {
                var session = _cancellation.Token;
                _ = Task.Run(async () =>
                {
                    // Failures that HostAgent.IsHandled accepts are swallowed, since the session
                    // may already be ending.
                    try { await channel.SendAsync(MessageType.ScreenShareStop, session); }
                    catch (Exception ex) when (HostAgent.IsHandled(ex)) { }
                });
            }
        }
    }

    private static async Task SendH264Async(SecureChannel channel, CancellationToken shareToken, CancellationToken sessionToken)
    {
        try
        {
            using var capturer = new ScreenCapturer(50);
            // The H264Start message carries the capturer's width and height as a size pair, before
            // any frame is sent.
            await channel.SendAsync(MessageType.H264Start, MessageCodec.EncodeSize(capturer.Width, capturer.Height), sessionToken);
            await ScreenStreamer.SendAsync(channel, capturer.CaptureOne,
                MessageType.H264Frame, TimeSpan.FromMilliseconds(150), shareToken, sessionToken);
        }
        catch (Exception ex) when (HostAgent.IsHandled(ex) || ex is InvalidOperationException) { }
    }

    /// <summary>Sends a control message to the host in the background.</summary>
    private void SendSignal(MessageType type, byte[] body)
    {
        // The channel is captured now, so a later Fail that nulls _channel does not affect a send
        // already started.
        var channel = _channel;
        if (channel is null) return;
        _ = Task.Run(async () =>
        {
            try { await channel.SendAsync(type, body, _cancellation.Token); }
            catch (Exception ex) when (HostAgent.IsHandled(ex)) { }
        });
    }

    // ---------------- Sound ----------------

    /// <summary>Asks the host to start or stop streaming its sound.</summary>
    private void OnAudio()
    {
        // CheckOnClick has already flipped the item, so Checked is the new wish. Starting only
        // asks the host; playback opens when its AudioFormat arrives.
        if (_audioItem.Checked)
        {
            _transferLabel.Text = UiText.SoundPlaying;
            SendSignal(MessageType.AudioStreamStart, Array.Empty<byte>());
            return;
        }
        // Stopping both tells the host and releases local playback right away.
        SendSignal(MessageType.AudioStreamStop, Array.Empty<byte>());
        StopAudio();
    }

    /// <summary>Opens playback with the format the host announced.</summary>
    private void StartAudio(int sampleRate, int channels)
    {
        lock (_audioLock)
        {
            // A repeated format announcement replaces the earlier player, which is disposed inside
            // the lock so no packet reaches it mid-swap.
            _audioPlayer?.Dispose();
            try { _audioPlayer = new AudioPlayer(sampleRate, channels); }
            catch (Exception ex)
            {
                CrashLog.Record("audio playback", ex);
                _audioPlayer = null;
                // With no player left, incoming packets are dropped; the notice is marshalled
                // because this runs on the receive loop.
                Marshal(ShowAudioUnavailable);
            }
        }
    }

    private void StopAudio()
    {
        lock (_audioLock)
        {
            _audioPlayer?.Dispose();
            _audioPlayer = null;
        }
    }

    private void ShowAudioUnavailable() => _transferLabel.Text = UiText.SoundUnavailable;

    // ---------------- Host services ----------------

    /// <summary>Sends administrator credentials for the host to restart itself with.</summary>
    private void OnCredentials()
    {
        using var dlg = new AdminCredentialsForm(_targetName);
        // Any result other than OK sends nothing.
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        var payload = MessageCodec.EncodeJson(new CredentialsMessage
        {
            User = dlg.UserName, Password = dlg.Password
        });
        // The host restarts itself with these credentials; the session drops, so wait for it to return.
        _reconnectDeadline = DateTime.UtcNow.AddMinutes(3);
        // The deadline is set before sending, so the drop that follows goes to Fail's parking
        // branch.
        SendSignal(MessageType.SetAdminCredentials, payload);
    }

    private void SetActualSize(bool on)
    {
        _actualSizeItem.Checked = on;
        // Actual size means no stretching, so the flag is inverted.
        _canvas.StretchToFill = !on;
        _transferLabel.Text = on ? UiText.ActualSizeOn : UiText.ActualSizeOff;
    }

    /// <summary>Asks for confirmation, then has the host restart the machine.</summary>
    private void OnReboot()
    {
        if (MessageBox.Show(this, UiText.RestartHostConfirmPrefix + _targetName + UiText.RestartHostConfirmSuffix,
                UiText.AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        // Marks that a restart is expected; ArmRestartWait clears the flag when it sets the
        // deadline.
        _rebootRequested = true;
        SendSignal(MessageType.RebootHost, Array.Empty<byte>());
    }

    /// <summary>Applies the host's list of screens it has to offer.</summary>
    private void ApplyScreenList(ScreenListMessage screens)
    {
        _screens = screens;
        _screenMenu.Items.Clear();
        foreach (var screen in screens.Screens)
        {
            // The index is copied into a local so each item's click handler captures its own
            // screen.
            var index = screen.Index;
            var item = new ToolStripMenuItem($"{screen.Name} ({screen.Width}×{screen.Height})")
            {
                Checked = index == screens.Current
            };
            item.Click += (_, _) => OnScreenSelected(index);
            _screenMenu.Items.Add(item);
        }
        // The All Screens entry, index -1, is offered only when there is more than one screen.
        if (screens.Screens.Count > 1)
        {
            var all = new ToolStripMenuItem(UiText.AllScreens) { Checked = screens.Current == -1 };
            all.Click += (_, _) => OnScreenSelected(-1);
            _screenMenu.Items.Add(new ToolStripSeparator());
            _screenMenu.Items.Add(all);
        }
        var current = screens.Screens.FirstOrDefault(s => s.Index == screens.Current);
        // The button label reads AllScreens for -1, a one-based number when the current screen is
        // found (Index 0 shows as 1), and AllDisplays otherwise.
        _screenButton.Text = screens.Current == -1
            ? UiText.AllScreens
            : current is not null ? UiText.ScreenPrefix + (current.Index + 1) : UiText.AllDisplays;
        // One monitor leaves the menu nothing to do.
        _screenButton.Enabled = screens.Screens.Count > 1;
    }

    private void ShowOrFocusChat(bool activate)
    {
        if (_chat is null) return;
        // A closed chat window clears the field through FormClosed, so the next call builds a new
        // window.
        if (_chatForm is null || _chatForm.IsDisposed)
        {
            _chatForm = new ChatForm(_chat, _targetName);
            _chatForm.FormClosed += (_, _) => _chatForm = null;
        }
        _chatForm.RefreshEnabled();
        if (activate) _chatForm.Activate();
    }

    private void OpenFileManager()
    {
        if (_transfers is null) return;
        var manager = _fileManager;
        // A window that is already open is brought forward instead of opening a second one.
        if (manager is not null && !manager.IsDisposed)
        {
            _fileManager.Activate();
            return;
        }

        _fileManager = new FileManagerForm(_transfers, _targetName);
        _fileManager.FormClosed += (_, _) => _fileManager = null;
        _fileManager.Show(this);
    }

    private void CloseFileManager()
    {
        var manager = _fileManager;
        // The field is cleared before Close, so the FormClosed handler has nothing left to clear.
        _fileManager = null;
        manager?.Close();
    }

    private void AddFiles()
    {
        if (_transfers is null) return;
        using var dialog = new OpenFileDialog
        {
            Title = UiText.SelectFilesTitle,
            Multiselect = true,
            CheckFileExists = true
        };
        // A cancelled dialog or an empty selection queues nothing.
        if (dialog.ShowDialog(this) != DialogResult.OK || dialog.FileNames.Length == 0) return;
        _transfers.Enqueue(dialog.FileNames);
    }

    /// <summary>Drops are accepted only as files while a transfer manager is available.</summary>
    private void OnDragEnter(object? sender, DragEventArgs e) =>
        e.Effect = _transfers is not null && (e.Data?.GetDataPresent(DataFormats.FileDrop) ?? false)
            ? DragDropEffects.Copy : DragDropEffects.None;

    /// <summary>Sends dropped files; a drop on the session view carries the remote point it landed on.
    /// Errors land in the transfer label.</summary>
    private void OnCanvasDragDrop(object? sender, DragEventArgs e)
    {
        try
        {
            if (_transfers is null) return;
            if (e.Data?.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0) return;
            // e.X and e.Y are screen coordinates and are converted to canvas client coordinates
            // first; if they fall outside the remote picture, the files are queued plainly.
            if (_canvas.MapDropPoint(_canvas.PointToClient(new System.Drawing.Point(e.X, e.Y)), out var point))
            {
                _transferLabel.Text = UiText.SendingToDroppedLocation;
                _transfers.EnqueueViewInto(paths, point);
            }
            else _transfers.Enqueue(paths);
        }
        // Reading the dropped data can fail — report it in the bar.
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException
            or System.Runtime.InteropServices.ExternalException or InvalidOperationException)
        {
            _transferLabel.Text = UiText.CouldNotReadDroppedFile;
        }
    }

    private void SendMouseButton(RemoteMouseButton button, bool press) =>
        SendInput(MessageType.MouseButton, MessageCodec.EncodeMouseButton(button, press));

    private void SendWheel(int delta) =>
        SendInput(MessageType.MouseWheel, MessageCodec.EncodeWheel(delta));

    private void SendKey(int virtualKey, bool isKeyUp, bool extended) =>
        SendInput(MessageType.Key, MessageCodec.EncodeKey(virtualKey, isKeyUp, extended));

    // ---------------- Recording ----------------

    private void SetRecording(bool on)
    {
        if (on)
        {
            try
            {
                // Splitting on invalid file-name characters and joining the pieces removes those
                // characters, so "PC:1" becomes "PC1".
                var name = string.Concat(_targetName.Split(PathLib.GetInvalidFileNameChars()));
                // The id keeps two viewers opened in the same second apart.
                var id = Guid.NewGuid().ToString("N")[..8];
                // The file name takes the form name-yyyyMMdd-HHmmss-id.nmrec, using local time.
                var newRecorder = new SessionRecorder(PathLib.Combine(_recordingFolder,
                    $"{name}-{DateTime.Now:yyyyMMdd-HHmmss}-{id}.nmrec"));
                // Raised off the UI thread: marshalled back.
                newRecorder.WriteFailed += error => Marshal(
                    () => OnRecordingStopped(newRecorder, error));
                // The failure handler is attached before the recorder is published, so an early
                // write failure still finds it through ReferenceEquals.
                _recorder = newRecorder;
                _transferLabel.Text = UiText.RecordingOn + PathLib.GetFileName(_recorder.Path);
                _chat?.SendSystemLocalAsync(UiText.RecordingOnChat, CancellationToken.None);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // CheckOnClick had already checked the item, so it is unchecked to match the
                // failure.
                _recordItem.Checked = false;
                _transferLabel.Text = UiText.CouldNotStartRecording + ex.Message;
            }
            return;
        }

        // Stopping takes the recorder out of the field before disposing it, so the receive loop
        // stops recording into it.
        var recorder = _recorder;
        _recorder = null;
        if (recorder is not null)
        {
            recorder.Dispose();
            _transferLabel.Text = UiText.RecordingSavedPrefix + recorder.Path;
            _chat?.SendSystemLocalAsync(UiText.RecordingSavedChat, CancellationToken.None);
        }
    }

    private void OpenRecordingFolder()
    {
        try
        {
            // The folder is created first, so one that does not exist yet can still be opened.
            Directory.CreateDirectory(_recordingFolder);
            AppMode.OpenFolder(_recordingFolder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            MessageBox.Show(this, UiText.RecordingFolderUnusable + ex.Message,
                UiText.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    // ---------------- Toolbar actions ----------------

    private void ToggleClipboard()
    {
        var clipboard = _clipboard;
        if (clipboard is null) return;
        // The toggle follows the clipboard's own state, not the button text.
        var turnOn = !clipboard.LocalEnabled;
        clipboard.SetEnabled(turnOn);
        _clipboardButton.Text = turnOn ? UiText.ClipboardOff : UiText.ClipboardOn;
    }

    private void OnScreenSelected(int index)
    {
        // The screen index travels in the first field of a size pair, with 0 in the second; -1
        // selects all screens.
        SendSignal(MessageType.SelectScreen, MessageCodec.EncodeSize(index, 0));
    }

    /// <summary>
    /// Any mode other than the three named ones, Auto included, is labelled Automatic.
    /// </summary>
    private static string Label(VideoQuality mode) => mode switch
    {
        VideoQuality.Speed => UiText.SpeedFirst,
        VideoQuality.Balanced => UiText.Balanced,
        VideoQuality.Clarity => UiText.Clarity,
        _ => UiText.Automatic
    };

    private void BuildQualityMenu()
    {
        foreach (var (value, label) in new[]
        {
            (VideoQuality.Auto, UiText.AutomaticRecommended),
            (VideoQuality.Speed, UiText.SpeedFirstItem),
            (VideoQuality.Balanced, UiText.BalancedDefault),
            (VideoQuality.Clarity, UiText.ClarityDefault)
        })
        {
            var mode = value;
            var item = new ToolStripMenuItem(label) { Checked = mode == _videoQuality };
            // The Tag carries the mode, so SetVideoQuality can work out which item to check.
            item.Tag = mode;
            item.Click += (_, _) => SetVideoQuality(mode);
            _qualityMenu.Items.Add(item);
        }
        _qualityButton.Text = UiText.QualityPrefix + Label(_videoQuality);
    }

    /// <summary>Switches the encoder mode and tells the host; the choice is reported to the owner.</summary>
    private void SetVideoQuality(VideoQuality mode)
    {
        _videoQuality = mode;
        // The cast holds because BuildQualityMenu adds only ToolStripMenuItem entries to this
        // menu.
        foreach (ToolStripMenuItem item in _qualityMenu.Items)
        {
            item.Checked = item.Tag is VideoQuality value && value == mode;
        }
        _qualityButton.Text = UiText.QualityPrefix + Label(mode);
        // Two signals go out: the mode byte, then 1 or 0 for the chroma request.
        SendSignal(MessageType.SetVideoQuality, [(byte)mode]);
        SendSignal(MessageType.SetChromaMode, [(byte)(ChromaByVideoQuality(mode) ? 1 : 0)]);
        // Raised so the owner can keep the chosen mode.
        VideoQualityChanged?.Invoke(mode);
    }

    /// <summary>The 4:4:4 request for the higher-fidelity modes.</summary>
    private static bool ChromaByVideoQuality(VideoQuality mode) =>
        mode is VideoQuality.Balanced or VideoQuality.Clarity;

    /// <summary>Shows which mode the automatic setting is running in.</summary>
    private void ApplyScreenStatus(byte[] body)
    {
        // Reports shorter than two bytes, or echoing a mode other than the current one, are
        // ignored.
        if (body.Length < 2 || body[0] != (int)_videoQuality) return;
        if (_videoQuality == VideoQuality.Auto)
        {
            // body[1] picks the label: 80 gives Speed First, 60 gives Balanced and 40 gives
            // Clarity.
            var mode = body[1] >= 75 ? UiText.SpeedFirst : body[1] >= 55 ? UiText.BalancedMode : UiText.ClarityMode;
            _qualityButton.Text = UiText.AutomaticPrefix + mode + ")";
        }
    }

    // ---------------- Input ----------------

    /// <summary>Queues an input event; a pending mouse move is superseded by it.</summary>
    private void SendInput(MessageType type, byte[] body)
    {
        if (!_canvas.InputEnabled) return;
        // lock: the gate runs on the UI thread and the writer loop alike.
        lock (_moveGate)
        {
            // Clearing the pending move makes the next move queue a new item after this event,
            // which keeps the order; a move already queued still sends its latest point.
            _pendingMove = null;
            // TryWrite on the DropOldest channel always succeeds, and the oldest item is discarded
            // when the queue is full.
            _outgoing.Writer.TryWrite((type, body, null));
        }
    }

    private void SendMouseMove(int x, int y)
    {
        if (!_canvas.InputEnabled) return;
        lock (_moveGate)
        {
            var move = _pendingMove;
            // While a move is queued, only its point changes: moves to (10,10), (20,20) and
            // (30,30) before the send loop reaches the item send just (30,30).
            if (move is not null)
            {
                move.X = x;
                move.Y = y;
                return;
            }
            _pendingMove = new PendingMove { X = x, Y = y };
            _outgoing.Writer.TryWrite((MessageType.MouseMove, null, _pendingMove));
        }
    }

    /// <summary>Takes a coalesced move: reads its latest point and clears the gate together.</summary>
    private byte[] TakePendingMove(PendingMove move)
    {
        lock (_moveGate)
        {
            // The field is cleared only when it still refers to this move, because SendInput may
            // already have cleared it and a newer move may be queued.
            if (ReferenceEquals(move, _pendingMove)) _pendingMove = null;
            return MessageCodec.EncodePoint(move.X, move.Y);
        }
    }

    // ---------------- Connection ----------------

    private async Task ConnectAsync()
    {
        while (true)
        {
            _retryPending = false;
            // A null result means no password prompt is due, so the loop ends unless a retry was
            // flagged.
            var prompt = await ConnectWithPasswordAsync(_password);
            // The host is restarting: try again after a pause.
            if (_retryPending && !_cancellation.IsCancellationRequested)
            {
                try
                {
                    // Waits ten seconds before trying a restarting host again; closing the window
                    // cancels the wait.
                    await Task.Delay(TimeSpan.FromSeconds(10), _cancellation.Token);
                }
                catch (OperationCanceledException) { return; }
                continue;
            }
            if (prompt == null || _cancellation.IsCancellationRequested) return;
            var entered = await PromptForPasswordAsync(prompt);
            if (entered is null)
            {
                Fail(UiText.PasswordCancelled, UiText.PasswordCancelledResult);
                return;
            }
            (_password, RememberPassword) = entered.Value;
        }
    }

    private Task<string?> AcquireSessionTokenAsync()
    {
        // Continuations run asynchronously, so the awaiting connection code does not resume inside
        // the UI thread's dialog callback.
        var completion = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        Marshal(() =>
        {
            ShowStatus(UiText.AskingForAccess);
            using var prompt = new CodePromptForm(_targetName);
            // An empty code counts as cancelled; the fallback also yields null when the window is
            // already gone.
            completion.TrySetResult(prompt.ShowDialog(this) == DialogResult.OK && prompt.Code.Length > 0 ? prompt.Code : null);
        }, () => completion.TrySetResult(null));
        return completion.Task;
    }

    private Task<(string Password, bool Remember)?> PromptForPasswordAsync(string message)
    {
        var completion = new TaskCompletionSource<(string Password, bool Remember)?>(TaskCreationOptions.RunContinuationsAsynchronously);
        Marshal(() =>
        {
            ShowStatus(UiText.WaitingForPassword);
            using var prompt = new PasswordPromptForm(_targetName, message, RememberPassword);
            // Anything other than OK yields null, which ConnectAsync reports as a cancelled
            // password.
            completion.TrySetResult(prompt.ShowDialog(this) != DialogResult.OK
                ? null
                : (prompt.Password, prompt.Remember));
        }, () => completion.TrySetResult(null));
        return completion.Task;
    }

    private async Task<bool> HandleAuthChallengeAsync(AuthChallengeMessage challenge, byte[]? channelBinding)
    {
        // Without a key store, every host is accepted.
        if (_hostKeys is null) return true;
        var pinned = _hostKeys.Load(_targetId);
        var status = HostKeyPinning.Classify(pinned, challenge, channelBinding);
        switch (status)
        {
            case HostKeyStatus.Trusted:
            case HostKeyStatus.NotSupported:
                return true;
            case HostKeyStatus.FirstUse:
                // On first use, the presented key is pinned.
                _hostKeys.Save(_targetId, challenge.HostKey);
                return true;
            case HostKeyStatus.Invalid:
                Fail(UiText.HostSignatureInvalid, UiText.HostSignatureInvalidHint);
                return false;
        }

        // The remaining statuses, such as Changed, ask the user, with No as the default button.
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        Marshal(() =>
        {
            ShowStatus(UiText.VerifyingHostKey);
            var answer = MessageBox.Show(this, HostKeyPinning.Explain(
                status, _targetName, challenge.HostKey, pinned), UiText.HostKeyTitle, MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            completion.TrySetResult(answer == DialogResult.Yes);
        }, () => completion.TrySetResult(false));

        if (!await completion.Task)
        {
            Fail(UiText.ConnectionCancelled, UiText.ConnectionCancelledHint);
            return false;
        }
        // Only a Changed key, once accepted, replaces the pinned key.
        if (status == HostKeyStatus.Changed)
        {
            _hostKeys.Save(_targetId, challenge.HostKey);
        }
        return true;
    }

    private void ShowConnected(SecureChannel channel)
    {
        // Ordinal search for the direct-route keyword in the route description.
        var route = _route.Contains(UiText.DirectKeyword, StringComparison.Ordinal);
        ShowStatus($"{UiText.ConnectedToPrefix}{_targetName}{UiText.VerificationCodeLabel}{channel.VerificationCode}{UiText.SessionRouteLabel}{(route ? UiText.SessionShortcutLocal : UiText.SessionShortcutRelay)}");
        // Where the connection comes from — one hover away so it never crowds the status bar.
        var tip = UiText.ConnectedViaPrefix + _route
            + (_directNote.Length > 0 && !route ? UiText.ConnectedViaNoteSep + _directNote : "")
            + UiText.ConnectedViaVerifySuffix;
        Marshal(() => _statusTip.SetToolTip(_statusLabel, tip));
    }

    /// <summary>Arms the wait for a host that is about to restart.</summary>
    private void ArmRestartWait()
    {
        _rebootRequested = false;
        // ??= keeps an earlier deadline, such as the three-minute one OnCredentials set.
        _reconnectDeadline ??= DateTime.UtcNow.Add(RestartWait);
    }

    private async Task ReceiveLoopAsync(SecureChannel channel, FileTransferManager transfers, CancellationToken token)
    {
        while (true)
        {
            var received = await channel.ReceiveAsync(IdleTimeout, token);
            // A null receive, from idle or a closed channel, or a Bye message ends the loop.
            if (received is null || received.Type == MessageType.Bye) return;
            // The recorder is read once into a local, since the UI thread can replace it at any
            // time.
            if (_recorder is { } taped && SessionRecorder.IsRecorded(received.Type))
                taped.Record(received.Type, received.Body);
            // Transfers, chat and clipboard are tried in that order; the first one that handles
            // the message consumes it.
            if (await transfers.HandleIncomingAsync(received)
                || (_chat?.Handle(received) ?? false)
                || (_clipboard?.Handle(received) ?? false))
                continue;
            switch (received.Type)
            {
                case MessageType.ScreenSize:
                {
                    var (width, height) = MessageCodec.DecodeSize(received.Body);
                    // Sizes from 1 to 16384 in each dimension are accepted, and only an accepted
                    // size enables canvas input.
                    if (width > 0 && width <= 16384 && height > 0 && height <= 16384)
                        Marshal(() =>
                        {
                            _canvas.RemoteSize = new Size(width, height);
                            _canvas.InputEnabled = true;
                            _canvas.Focus();
                        });
                    break;
                }
                case MessageType.ScreenShareStop:
                    Marshal(OnShareStoppedByHost);
                    break;
                case MessageType.Screen:
                {
                    var image = ScreenStreamer.DecodeImage(received.Body);
                    if (image is not null) _canvas.ShowFrame(image);
                    // Each displayed frame is acknowledged, even when decoding returned no image.
                    await channel.SendAsync(MessageType.Ack, token);
                    break;
                }
                case MessageType.VideoFrame:
                    ShowH264Frame(received.Body);
                    await channel.SendAsync(MessageType.Ack, token);
                    break;
                case MessageType.TileFrame:
                {
                    // Several panels in one message, one Ack for all of them.
                    var (tileWidth, tileHeight, panels) = TileEncoder.DecodeTiles(received.Body);
                    // An empty tile set is skipped without an Ack.
                    if (panels.Count == 0) break;
                    var decoded = new List<(Rectangle Region, Image Image)>(panels.Count);
                    foreach (var (area, panelBody) in panels)
                    {
                        var panel = ScreenStreamer.DecodeImage(panelBody);
                        // Panels that fail to decode are left out, and the rest are still shown.
                        if (panel is not null) decoded.Add((area, panel));
                    }
                    _canvas.ShowFrame(tileWidth, tileHeight, decoded);
                    await channel.SendAsync(MessageType.Ack, token);
                    break;
                }
                case MessageType.SetVideoQuality:
                {
                    var qualityBody = received.Body;
                    Marshal(() => ApplyScreenStatus(qualityBody));
                    break;
                }
                case MessageType.ScreenList:
                {
                    var screens = MessageCodec.DecodeJson<ScreenListMessage>(received.Body);
                    Marshal(() => ApplyScreenList(screens));
                    break;
                }
                case MessageType.DirectAnswer:
                    // Completes the direct-answer wait only if one is pending.
                    _directAnswer?.TrySetResult(received.Body);
                    break;
                case MessageType.HostRestarting:
                    // Set from the receive loop so Fail can tell that the drop was expected.
                    _rebootRequested = true;
                    Marshal(OnRemoteRestarting);
                    break;
                case MessageType.Notice:
                {
                    // The host says what a user action did or did not do.
                    var notice = MessageCodec.DecodeText(received.Body);
                    Marshal(() => _transferLabel.Text = notice);
                    break;
                }
                case MessageType.UserActivity:
                    Marshal(ShowUserActivityWarning);
                    break;
                case MessageType.AudioFormat:
                {
                    // The sample rate and channel count arrive as a size pair.
                    var (rate, count) = MessageCodec.DecodeSize(received.Body);
                    StartAudio(rate, count);
                    break;
                }
                case MessageType.AudioStreamPacket:
                    // The player is read and fed under the lock, so StopAudio cannot dispose it
                    // mid-packet.
                    lock (_audioLock) _audioPlayer?.Receive(received.Body);
                    break;
            }
        }
    }

    /// <summary>Sends queued input in order; mouse moves read their coordinates at send time.</summary>
    private async Task SendLoopAsync(SecureChannel channel, Channel<(MessageType Type, byte[]? Body, PendingMove? Move)> outgoing, CancellationToken token)
    {
        await foreach (var item in outgoing.Reader.ReadAllAsync(token))
        {
            // A null body marks a merged mouse move; its latest point is encoded only now, through
            // TakePendingMove.
            await channel.SendAsync(item.Type, item.Body ?? TakePendingMove(item.Move!), token);
        }
    }

    private void ShowStatus(string text)
    {
        Marshal(() =>
        {
            // The text is always kept so ReleaseUserWarning can restore it; it is shown right away
            // only when no activity warning is active.
            _statusText = text;
            if (!_userActivityTimer.Enabled)
            {
                _statusLabel.Text = text;
                _statusLabel.BackColor = _statusBackColor;
                _statusLabel.ForeColor = _statusForeColor;
            }
        });
    }

    /// <summary>Shows for a few seconds that the host's user is active.</summary>
    private void ShowUserActivityWarning()
    {
        _statusLabel.Text = UiText.UserActiveOnHost;
        _statusLabel.BackColor = Color.FromArgb(179, 52, 52);
        _statusLabel.ForeColor = Color.White;
        // Restarting the timer makes each new report extend the warning by another 3.5 seconds.
        _userActivityTimer.Stop();
        _userActivityTimer.Start();
    }

    private void ReleaseUserWarning()
    {
        _userActivityTimer.Stop();
        // Shows the latest status text stored while the warning was up.
        _statusLabel.Text = _statusText;
        _statusLabel.BackColor = _statusBackColor;
        _statusLabel.ForeColor = _statusForeColor;
    }

    private static bool IsElevated()
    {
        // Checks whether the current process token is in the Administrators role.
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>Ends the session with a message — unless a restarting host is still expected back,
    /// in which case the session is parked and a retry is scheduled.</summary>
    private void Fail(string message, string? result = null)
    {
        // Parking needs a deadline still in the future and a window that is not closing.
        if (_reconnectDeadline is { } deadline && DateTime.UtcNow < deadline && !_cancellation.IsCancellationRequested)
        {
            _retryPending = true;
            // Both are cleared so senders see no channel and the next connection attempt installs
            // fresh ones.
            _transfers = null;
            _channel = null;
            Marshal(() =>
            {
                _canvas.InputEnabled = false;
                _screenGroupButton.Enabled = false;
                _fileGroupButton.Enabled = false;
                _toolsGroupButton.Enabled = false;
                _clipboardButton.Enabled = false;
                StopAudio();
                CloseFileManager();
            });
            // The minutes left are rounded up with a minimum of 1; 2 minutes 10 seconds left shows
            // 3.
            var remaining = Math.Max(1, (int)Math.Ceiling((deadline - DateTime.UtcNow).TotalMinutes));
            ShowStatus($"{UiText.RestartWaitPrefix}{_targetName}{UiText.RestartWaitHostSuffix}{UiText.RestartWaitMinutesPrefix}{remaining}{UiText.RestartWaitMinutesSuffix}{message.Split('\n')[0]})");
            return;
        }
        // The deadline has passed: the message names the host and the wait, followed by the last
        // error's first line, and the result is reset so Result is built from this message.
        if (_reconnectDeadline.HasValue && !_cancellation.IsCancellationRequested)
        {
            message = $"{_targetName}{UiText.HostNotBackPrefix}{(int)RestartWait.TotalMinutes}{UiText.HostNotBackMinutes}"
                + UiText.LastErrorPrefix + message.Split('\n')[0];
            result = null;
        }
        // Only the first line of the message goes into Result.
        Result = result ?? UiText.ConnectionEndedPrefix + message.Split('\n')[0];
        _transfers = null;
        _channel = null;
        Marshal(() =>
        {
            StopScreenShare(false);
            CloseFileManager();
            _chatForm?.Close();
            _screenGroupButton.Enabled = false;
            _fileGroupButton.Enabled = false;
            _toolsGroupButton.Enabled = false;
            _canvas.InputEnabled = false;
            // The message box is modal, so the window closes only after the user dismisses it.
            MessageBox.Show(this, message, UiText.AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            Close();
        });
    }

    /// <summary>
    /// Integer arithmetic: at 120 DPI, S(10) = 10 * 120 / 96 = 12.
    /// </summary>
    private int S(int value) => value * DeviceDpi / 96;

    /// <summary>Highlights a transfer message in the toolbar; it fades back after a few seconds.</summary>
    private void ShowTransfer(string text)
    {
        _transferLabel.Text = text;
        _transferLabel.ForeColor = Theme.Accent;
        _transferLabel.Font = _transferActiveFont;
        // Restarting the timer gives every new message the full four seconds.
        _transferFadeTimer.Stop();
        _transferFadeTimer.Start();
    }

    /// <summary>Runs an action on the UI thread, or the fallback when the window is gone.</summary>
    private void Marshal(Action action, Action? ifClosed = null)
    {
        // A window that is gone runs the fallback immediately instead of posting.
        if (IsDisposed || !IsHandleCreated)
        {
            ifClosed?.Invoke();
            return;
        }
        try
        {
            BeginInvoke(() =>
            {
                // Checked again because the window may close between posting and running.
                if (IsDisposed)
                {
                    ifClosed?.Invoke();
                    return;
                }
                action();
            });
        }
        catch (InvalidOperationException)
        {
            ifClosed?.Invoke();
        }
    }

    private void OnShareStoppedByHost()
    {
        // Only an active share from this side is stopped; the host is not told, since it ended the
        // share itself.
        if (_shareCancellation is not null)
        {
            StopScreenShare(false);
            _transferLabel.Text = UiText.HostStoppedSharing;
        }
    }

    private void OnRemoteRestarting() => _transferLabel.Text = UiText.HostRestarting;
}
