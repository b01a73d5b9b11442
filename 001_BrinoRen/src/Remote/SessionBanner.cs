using BrinoRen.UI;

namespace BrinoRen.Remote;

/// <summary>
/// The small always-on-top window shown while someone is connected to this computer: who it is
/// (and whether they came in with unattended access), chat, sending files to them, and stopping
/// the session. A chat line from the viewer opens the chat window.
/// </summary>
internal sealed class SessionBanner : Form
{
    private readonly string _viewerName;
    private readonly Action _stop;
    private readonly FileTransferManager _transfers;
    private readonly ChatSession _chat;
    private readonly Label _status;
    private ChatForm? _chatForm;

    public SessionBanner(string viewerName, Action stop, FileTransferManager transfers, ChatSession chat, bool unattended)
    {
        _viewerName = viewerName;
        _stop = stop;
        _transfers = transfers;
        _chat = chat;
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "BrinoRen";
        FormBorderStyle = FormBorderStyle.FixedToolWindow;
        // No close box. The window goes away only when the session ends.
        ControlBox = false;
        // Kept above other windows while someone is connected.
        TopMost = true;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        var who = new Label
        {
            AutoSize = true,
            Font = Theme.BodyBold,
            Margin = new Padding(0, 0, 0, 8),
            Text = viewerName + " is connected to this computer" + (unattended ? " (unattended access)" : "")
        };
        _status = new Label { AutoSize = true, Font = Theme.Small, ForeColor = Theme.TextMuted, Margin = new Padding(0, 8, 0, 0) };

        var chatButton = new ModernButton("Chat");
        chatButton.Click += (_, _) => ShowChat();
        var filesButton = new ModernButton("Send files");
        filesButton.Click += (_, _) => SendFiles();
        var stopButton = new ModernButton("Stop", ButtonKind.Danger);
        stopButton.Click += (_, _) =>
        {
            // The session's end closes this window (Form1.SessionEnded).
            stopButton.Enabled = false;
            _stop();
        };
        var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        buttons.Controls.AddRange([chatButton, filesButton, stopButton]);

        var layout = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Padding = new Padding(14, 10, 14, 10),
            Dock = DockStyle.Fill
        };
        layout.Controls.AddRange([who, buttons, _status]);
        Controls.Add(layout);

        _chat.LineAdded += OnLineAdded;
        _transfers.StatusChanged += OnTransferStatus;
        Theme.StyleFormAndChildren(this);
    }

    /// <summary>
    /// Appears without taking focus from whatever the user is typing in.
    /// </summary>
    protected override bool ShowWithoutActivation => true;

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Top centre of the working area, out of the way of most windows.
        Rectangle area = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1280, 800);
        // Width is final here after autosizing. Example: a working area 1920 wide and a banner 400
        // wide give x = 760.
        Location = new Point(area.Left + (area.Width - Width) / 2, area.Top + 8);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Unsubscribed so session and transfer events stop calling into a closed window.
        _chat.LineAdded -= OnLineAdded;
        _transfers.StatusChanged -= OnTransferStatus;
        // The chat window closes along with the banner.
        _chatForm?.Close();
        base.OnFormClosed(e);
    }

    private void ShowChat()
    {
        if (_chatForm is null || _chatForm.IsDisposed)
        {
            _chatForm = new ChatForm(_chat, _viewerName);
            // Cleared so the next ShowChat opens a fresh window.
            _chatForm.FormClosed += (_, _) => _chatForm = null;
        }
        // An existing window is reused, refreshed and brought forward.
        _chatForm.RefreshEnabled();
        _chatForm.Activate();
    }

    private void SendFiles()
    {
        using var dialog = new OpenFileDialog { Title = "Send files to " + _viewerName, Multiselect = true, CheckFileExists = true };
        if (dialog.ShowDialog(this) == DialogResult.OK && dialog.FileNames.Length > 0)
        {
            _transfers.Enqueue(dialog.FileNames);
        }
    }

    /// <summary>Raised on the session's thread: the viewer's line opens the chat on the UI thread.</summary>
    private void OnLineAdded(ChatLine line)
    {
        if (!line.IsMine)
        {
            RunOnUiThread(ShowChat);
        }
    }

    /// <summary>
    /// The percentage is ignored; only the text is shown.
    /// </summary>
    private void OnTransferStatus(string text, int percent) => RunOnUiThread(() => _status.Text = text);

    private void RunOnUiThread(Action action)
    {
        // Calls before the handle exists or after disposal are dropped, since BeginInvoke cannot
        // post them.
        if (IsDisposed || !IsHandleCreated)
        {
            return;
        }
        try
        {
            BeginInvoke(new Action(() =>
            {
                // Checked again because the window may close between queuing and running.
                if (!IsDisposed)
                {
                    action();
                }
            }));
        }
        catch (InvalidOperationException)
        {
            // The window is closing.
        }
    }
}
