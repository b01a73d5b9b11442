/*
 * Keeps the local clipboard and a peer's clipboard in step over an encrypted SecureChannel. A
 * hidden ClipboardWatcher window raises Changed on each OS clipboard update, and ReadClipboard
 * sends the new text or PNG image. Copied file lists are only raised through LocalFilesCopied.
 * Incoming messages reach HandleMessage, which writes them to the clipboard through ApplyReceived.
 * Both directions share _lastHash, so content this side just wrote is not echoed back when the
 * watcher reports it. All clipboard access is routed onto the UI thread given as
 * ISynchronizeInvoke, and busy-clipboard errors are retried on WinForms timers with growing
 * delays.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using BrinoRen.Shared;

namespace BrinoRen.Remote;

/// <summary>Encrypted two-way clipboard text/image updates.</summary>
internal sealed class ClipboardSync : IDisposable
{
    /// <summary>
    /// Limit in UTF-16 chars for outgoing text; incoming text is checked in bytes as four times
    /// this value, 4,000,000 bytes.
    /// </summary>
    private const int MaxTextLength = 1_000_000;
    /// <summary>
    /// 8 MiB cap on encoded image bytes, checked both when sending the PNG and when receiving.
    /// </summary>
    private const int MaxImageBytes = 8 * 1024 * 1024;
    private readonly SecureChannel _channel;
    private readonly ISynchronizeInvoke _ui;
    private ClipboardWatcher? _watcher;
    /// <summary>
    /// SHA-256 of the last content this side sent or wrote. A match means the clipboard change came
    /// from this sync, so it is not sent again.
    /// </summary>
    private byte[]? _lastHash;
    private bool _disposed;

    /// <summary>
    /// Set only by a ClipboardState message from the peer. While it is false, local changes are not
    /// sent, but incoming content is still applied.
    /// </summary>
    public bool PeerEnabled { get; private set; } = true;

    private const int MaxApplyAttempts = 8;
    private const int MaxReadAttempts = 8;

    /// <summary>Files were copied on this computer.</summary>
    public event Action<string[]>? LocalFilesCopied;

    /// <summary>
    /// The watcher is created through Invoke on the UI thread, because its native window must
    /// belong to a thread that pumps messages.
    /// </summary>
    public ClipboardSync(SecureChannel channel, ISynchronizeInvoke ui, bool clipboardEnabled)
    {
        _channel = channel;
        _ui = ui;
        LocalEnabled = clipboardEnabled;
        Invoke(() =>
        {
            _watcher = new ClipboardWatcher();
            _watcher.Changed += OnChanged;
        });
    }

    public bool LocalEnabled { get; private set; }
    public event Action<string>? StatusChanged;

    /// <summary>
    /// Gate for sending: needs both sides enabled. Receiving, below, ignores the peer flag.
    /// </summary>
    private bool Active => LocalEnabled && PeerEnabled && !_disposed;
    private bool CanReceive => LocalEnabled && !_disposed;

    public async Task SetLocalAsync(bool enabled)
    {
        LocalEnabled = enabled;
        // LocalEnabled changes first and stays changed even when the peer cannot be told;
        // connection-scope send failures are swallowed.
        try { await _channel.SendAsync(MessageType.ClipboardState, new byte[] { (byte)(enabled ? 1 : 0) }, CancellationToken.None); } catch (Exception ex) when (HostAgent.IsConnectionScopeException(ex)) { }
    }

    /// <summary>Same as <see cref="SetLocalAsync"/>.</summary>
    public Task SetEnabled(bool enabled) => SetLocalAsync(enabled);

    /// <summary>Same as <see cref="HandleMessage"/>.</summary>
    public bool Handle(ChannelMessage message) => HandleMessage(message);

    /// <summary>
    /// Returns true for every clipboard message type, even when its content is dropped for size or
    /// state, so the caller stops routing it. Returns false for other types.
    /// </summary>
    public bool HandleMessage(ChannelMessage message)
    {
        switch (message.Type)
        {
            case MessageType.ClipboardState:
                // Any body other than exactly one byte of value 1 counts as disabled, so an empty
                // or longer body turns the peer off.
                PeerEnabled = message.Body.Length == 1 && message.Body[0] == 1;
                return true;
            case MessageType.ClipboardText:
                if (CanReceive && message.Body.Length <= MaxTextLength * 4)
                {
                    string text = System.Text.Encoding.UTF8.GetString(message.Body);
                    // The hash is taken over the received UTF-8 bytes, which is what ReadClipboard
                    // hashes after the write triggers the watcher. That match stops the echo.
                    ApplyReceived(SHA256.HashData(message.Body), () =>
                        System.Windows.Forms.Clipboard.SetDataObject(text, true, 5, 100));
                }
                return true;
            case MessageType.ClipboardImage:
                if (CanReceive && message.Body.Length <= MaxImageBytes)
                {
                    using Image? image = ScreenStreamer.Decode(message.Body);
                    if (image is not null)
                    {
                        byte[] imageHash = ImageHash(image);
                        ApplyReceived(imageHash, () =>
                        {
                            using Image? decoded = ScreenStreamer.Decode(message.Body);
                            if (decoded is not null)
                                System.Windows.Forms.Clipboard.SetDataObject(
                                    new System.Windows.Forms.DataObject(System.Windows.Forms.DataFormats.Bitmap,
                                        decoded), true, 5, 100);
                        });
                    }
                }
                return true;
            default:
                return false;
        }
    }

    public void Dispose()
    {
        // Set before teardown so queued ApplyReceived calls and watcher events that run later do
        // nothing.
        _disposed = true;
        // Clipboard APIs must be called from the UI thread.
        ClipboardWatcher? watcher = _watcher;
        _watcher = null;
        if (watcher is not null)
            Invoke(watcher.Dispose, waitForCompletion: false);
    }

    /// <summary>Place files received from the peer on the local clipboard.</summary>
    public void BroadcastLocalFiles(IReadOnlyList<string> paths)
    {
        if (paths.Count == 0)
            return;

        // Paths are joined with NUL separators, matching the hash ReadClipboard builds for a file
        // drop list.
        byte[] hash = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
            string.Join((char)0, paths)));
        ApplyReceived(hash, () =>
        {
            StringCollection collection = new();
            collection.AddRange(paths.ToArray());
            System.Windows.Forms.Clipboard.SetFileDropList(collection);
        });
    }

    /// <summary>
    /// Runs setClipboard on the UI thread, queued without waiting. attempt counts earlier tries,
    /// for eight tries in total.
    /// </summary>
    private void ApplyReceived(byte[] hash, Action setClipboard, int attempt = 0)
    {
        Invoke(() =>
        {
            if (_disposed)
                return;

            byte[]? previousHash = _lastHash;
            // Stored before the write so the watcher event that the write triggers sees a matching
            // hash and is ignored.
            _lastHash = hash;
            try
            {
                setClipboard();
            }
            // The user or another process may own the OS clipboard at this
            // instant. Never let that abort capture, relay monitoring, or the
            // media connection. Retry briefly; if the human continues to own the
            // clipboard, leave their clipboard untouched.
            catch (ExternalException) when (attempt + 1 < MaxApplyAttempts)
            {
                // The old hash is restored while the write is pending, so a real local change in
                // the meantime is still sent.
                _lastHash = previousHash;
                // Delay grows by 40 ms per try: 40, 80 … 280 ms over the seven retries, about 1.1
                // s in all. A UI-thread timer keeps the retry on the STA thread.
                System.Windows.Forms.Timer retry = new() { Interval = 40 + attempt * 40 };
                retry.Tick += (_, _) =>
                {
                    // Each timer is one-shot: it disposes itself on its first tick before
                    // retrying.
                    retry.Dispose();
                    ApplyReceived(hash, setClipboard, attempt + 1);
                };
                retry.Start();
            }
            catch (Exception ex) when (ex is ExternalException or ArgumentException)
            {
                // Clipboard contents are bounded/validated, so a malformed or
                // user-owned clipboard must not abort the media connection.
                _lastHash = previousHash;
                // Reached on the eighth failed try or on an ArgumentException. The clipboard is
                // left as it was and the error text is reported.
                StatusChanged?.Invoke(LanHost.Tr("StatusClipboardUpdateFailed") + ex.Message);
            }
        }, waitForCompletion: false);
    }

    private void OnChanged() => ReadClipboard();

    /// <summary>
    /// Called on the UI thread from the watcher's message handler and from retry timers. It reads
    /// in priority order: file list, then text, then image.
    /// </summary>
    private void ReadClipboard(int attempt = 0)
    {
        if (!Active)
            return;

        try
        {
            if (System.Windows.Forms.Clipboard.ContainsFileDropList())
            {
                string[] files = System.Windows.Forms.Clipboard.GetFileDropList().Cast<string>()
                    .Where(path => !string.IsNullOrEmpty(path))
                    .Select(path => path)
                    .ToArray();
                // After empty entries are removed, an empty list sends nothing.
                if (files.Length == 0)
                    return;

                byte[] fileHash = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
                    string.Join((char)0, files)));
                if (_lastHash is not null && fileHash.AsSpan().SequenceEqual(_lastHash))
                    return;

                _lastHash = fileHash;
                // File lists are not put on the channel here; subscribers get the paths.
                LocalFilesCopied?.Invoke(files);
                return;
            }

            MessageType type;
            byte[] body;
            byte[] hash;

            if (System.Windows.Forms.Clipboard.ContainsText())
            {
                string text = System.Windows.Forms.Clipboard.GetText();
                // Empty text and text over the limit are dropped, not shortened.
                if (text.Length == 0 || text.Length > MaxTextLength)
                    return;
                type = MessageType.ClipboardText;
                body = System.Text.Encoding.UTF8.GetBytes(text);
                hash = SHA256.HashData(body);
            }
            else if (System.Windows.Forms.Clipboard.ContainsImage())
            {
                using Image? image = System.Windows.Forms.Clipboard.GetImage();
                if (image is null)
                    return;
                using MemoryStream stream = new();
                image.Save(stream, ImageFormat.Png);
                if (stream.Length > MaxImageBytes)
                    return;
                type = MessageType.ClipboardImage;
                body = stream.ToArray();
                // The hash comes from the normalized pixels, not from the PNG bytes, so it matches
                // what the receiving side computes.
                hash = ImageHash(image);
            }
            else
            {
                return;
            }

            if (_lastHash is not null && hash.AsSpan().SequenceEqual(_lastHash))
                return;
            _lastHash = hash;
            // Sending is started off the UI thread and not awaited, so a slow channel cannot stall
            // clipboard notifications.
            _ = Task.Run(async () =>
            {
                try { await _channel.SendAsync(type, body, CancellationToken.None); }
                catch (Exception ex) when (HostAgent.IsConnectionScopeException(ex)) { }
            });
        }
        catch (ExternalException) when (attempt + 1 < MaxReadAttempts)
        {
            // The clipboard is often held by another process for a few
            // milliseconds. Retry on the STA UI thread instead of surfacing a
            // transient OLE error as a session failure.
            System.Windows.Forms.Timer retry = new() { Interval = 40 + attempt * 40 };
            retry.Tick += (_, _) =>
            {
                retry.Dispose();
                ReadClipboard(attempt + 1);
            };
            retry.Start();
        }
        catch (ExternalException)
        {
            StatusChanged?.Invoke(LanHost.Tr("StatusClipboardReadFailed"));
        }
        catch (ArgumentException)
        {
            StatusChanged?.Invoke(LanHost.Tr("StatusClipboardReadFailed"));
        }
    }

    /// <summary>
    /// Redraws the image into a 32bpp ARGB bitmap and hashes its BMP bytes. The same pixels then
    /// hash the same whatever pixel format the clipboard hands back.
    /// </summary>
    private static byte[] ImageHash(Image image)
    {
        using Bitmap normalized = new(image.Width, image.Height,
            System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (Graphics graphics = Graphics.FromImage(normalized))
            graphics.DrawImage(image, 0, 0, image.Width, image.Height);

        // PNG → Clipboard.GetImage may render an Indexed8 Bitmap, while a listener
        // clones the received 32bpp bitmap. Using the raw stream bytes can make the
        // two representations of the same image differ and trigger endless updates.
        using MemoryStream stream = new();
        normalized.Save(stream, ImageFormat.Bmp);
        return SHA256.HashData(stream.ToArray());
    }

    /// <summary>
    /// Runs the action inline when already on the UI thread; otherwise it uses Invoke or
    /// BeginInvoke. A destroyed UI handle is ignored.
    /// </summary>
    private void Invoke(Action action, bool waitForCompletion = true)
    {
        try
        {
            if (!_ui.InvokeRequired)
                action();
            else if (waitForCompletion)
                _ui.Invoke(action, null);
            else
                _ = _ui.BeginInvoke(action, null);
        }
        catch (InvalidOperationException)
        {
            // UI-thread handle has been destroyed; nothing further to synchronize.
        }
    }

    private sealed class ClipboardWatcher : NativeWindow, IDisposable
    {
        /// <summary>
        /// HWND_MESSAGE parent, so the window is message-only.
        /// </summary>
        private static readonly IntPtr HWND_MESSAGE = new(-3);
        private const int WM_CLIPBOARDUPDATE = 0x031D;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool AddClipboardFormatListener(IntPtr hwnd);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RemoveClipboardFormatListener(IntPtr hwnd);

        public ClipboardWatcher()
        {
            // A message-only window: it is never shown but still gets clipboard notifications.
            // Mono's X11 windows know no message-only parent and need a caption: a hidden top-level one there.
            CreateHandle(new CreateParams { Parent = Type.GetType("Mono.Runtime") is null ? HWND_MESSAGE : IntPtr.Zero, Caption = "" });
            // Registers the window for WM_CLIPBOARDUPDATE; without this, Changed never fires.
            AddClipboardFormatListener(Handle);
        }

        public event Action? Changed;

        public void Dispose()
        {
            // DestroyHandle clears Handle, so a second Dispose does nothing.
            if (Handle != IntPtr.Zero)
            {
                RemoveClipboardFormatListener(Handle);
                DestroyHandle();
            }
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_CLIPBOARDUPDATE)
                Changed?.Invoke();
            // Every message, including clipboard updates, still reaches the default NativeWindow
            // handling.
            base.WndProc(ref m);
        }
    }
}
