using System.Drawing;
using BrinoRen.Shared;
using BrinoRen.UI;
using Localization;

namespace BrinoRen.Remote;

/// <summary>
/// A chat window placed at the bottom-right corner of the working area. The transcript is a
/// read-only <c>RichTextBox</c>, so message text is only ever shown as plain text.
/// </summary>
/// <remarks>
/// The window is non-activating (<see cref="ShowWithoutActivation"/> and <see cref="Activate"/>):
/// a chat popping up asks for attention, but it must never steal keyboard focus from the remote
/// session the operator is in the middle of.
/// </remarks>
internal sealed class ChatForm : Form
{
    private static readonly Color MineColor = Theme.TextMuted;
    private static readonly Color TheirsColor = Theme.Accent;

    private readonly ChatSession _chat;
    private readonly string _remoteName;
    private readonly RichTextBox _transcript;
    /// <summary>The heading font of every line, made once instead of once per line.</summary>
    private Font? _boldFont;
    private readonly TextBox _input;
    private readonly Button _sendButton;

    public ChatForm(ChatSession chat, string remoteName)
    {
        // Link detection makes URLs in peer text clickable; the LinkClicked handler below decides
        // which of them may actually open.
        _transcript = new RichTextBox
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            BorderStyle = BorderStyle.None,
            BackColor = Theme.Surface,
            ForeColor = Theme.Text,
            Font = new Font(Theme.FontName, 10),
            DetectUrls = true,
        };

        _input = new TextBox
        {
            Dock = DockStyle.Fill,
            MaxLength = ChatSession.MaxMessageLength,
            Font = new Font(Theme.FontName, 10),
            PlaceholderText = Strings.ChatInputPlaceholder,
        };

        _sendButton = new Button { Text = Strings.ChatSend, AutoSize = true, MinimumSize = new Size(80, 30) };

        _chat = chat;
        _remoteName = remoteName;
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = Strings.ChatWindowTitle.Replace("{0}", remoteName);
        StartPosition = FormStartPosition.Manual;
        ClientSize = new Size(420, 480);
        MinimumSize = new Size(320, 300);
        BackColor = Color.White;
        Font = new Font(Theme.FontName, 9);
        // Falls back to a fixed rectangle when no primary screen is reported.
        var workingArea = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1280, 800);
        // Width and Height already include the frame set by ClientSize, so the window sits 20 px
        // in from the corner; e.g. a 1920-wide area and a 436-wide window give x = 1464.
        Location = new Point(workingArea.Right - Width - 20, workingArea.Bottom - Height - 20);

        var inputBar = new TableLayoutPanel
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            ColumnCount = 2,
            Padding = new Padding(8),
        };
        // The text box takes all spare width; the button column only grows to the button's own
        // size.
        inputBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        inputBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _input.Margin = new Padding(0, 3, 6, 0);
        inputBar.Controls.Add(_input, 0, 0);
        inputBar.Controls.Add(_sendButton, 1, 0);

        // Transcript sits below the input bar in Z-order so it fills the remaining client area.
        var transcriptHost = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(10, 8, 10, 0),
            BackColor = Theme.Surface,
        };
        transcriptHost.Controls.Add(_transcript);
        Controls.Add(transcriptHost);
        // Swapping these two Add calls would let the fill panel lay out first and cover the input
        // bar.
        Controls.Add(inputBar);

        _sendButton.Click += OnSendClick;
        _input.KeyDown += OnInputKeyDown;
        // Static lambda: it captures nothing from the form.
        _transcript.LinkClicked += static (_, eventArgs) =>
        {
            // Only ever open an http(s) URL in the operator's browser. The text came off the wire from
            // the remote peer, so it must never be able to launch a local file or an executable.
            if (Uri.TryCreate(eventArgs.LinkText, UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                BrinoRen.Unattended.AppMode.OpenUrl(uri.AbsoluteUri);
            }
        };

        // Replays earlier lines so a reopened window shows the whole conversation.
        foreach (var line in _chat.Lines)
        {
            AppendLine(line);
        }

        _chat.LineAdded += OnLineAdded;
        // Runs last so the theme reaches every control added above.
        Theme.StyleFormAndChildren(this);
    }

    protected override bool ShowWithoutActivation => true;

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        _input.Focus();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Without this the session would keep raising into, and holding on to, a closed form.
        _chat.LineAdded -= OnLineAdded;
        _boldFont?.Dispose();
        base.OnFormClosed(e);
    }

    /// <summary>Shows the window (if needed) and brings it forward without activating it.</summary>
    public new void Activate()
    {
        if (!Visible)
        {
            Show();
        }

        if (WindowState == FormWindowState.Minimized)
        {
            WindowState = FormWindowState.Normal;
        }

        // Bring it forward without taking keyboard focus from the remote session.
        if (Form.ActiveForm != this)
        {
            NativeMethods.ShowWindow(Handle, true);
        }
    }

    /// <summary>Makes the input usable again when the window is brought back for a session.</summary>
    public void RefreshEnabled() => _input.Enabled = _sendButton.Enabled = true;

    private async Task SendCurrentAsync()
    {
        var text = _input.Text;
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        // Cleared before the await, so an Enter pressed while the send is pending finds empty text
        // and returns.
        _input.Clear();
        _sendButton.Enabled = false;
        try
        {
            // Must resume on the UI thread because catch and finally touch controls.
            await _chat.SendMessageAsync(text).ConfigureAwait(true);
        }
        catch (Exception exception) when (HostAgent.IsExpectedConnectionFailure(exception))
        {
            // The connection is gone: tell the operator and give the text back, unless the form was
            // closed while the send was pending.
            if (IsDisposed) return;
            AppendBroken(Strings.ChatNoLongerDelivered);
            // Restores the untrimmed original text.
            _input.Text = text;
        }
        finally
        {
            // The form may have been closed while the send was pending.
            if (!IsDisposed)
            {
                _sendButton.Enabled = true;
                _input.Focus();
            }
        }
    }

    private void OnLineAdded(ChatLine line)
    {
        // LineAdded can fire off the UI thread, and BeginInvoke needs a window handle.
        if (IsDisposed || !IsHandleCreated)
        {
            return;
        }

        try
        {
            // Checked again because the queued delegate runs later, possibly after close.
            BeginInvoke(new Action(() => { if (!IsDisposed) { AppendLine(line); } }));
        }
        catch (InvalidOperationException)
        {
            // The window is closing; the line is already in the transcript for the next open.
        }
    }

    private void AppendLine(ChatLine line)
    {
        // Moves the caret to the end so the selection colour and font apply to the text appended
        // next.
        _transcript.SelectionStart = _transcript.TextLength;
        _transcript.SelectionColor = line.IsMine ? MineColor : TheirsColor;
        _transcript.SelectionFont = _boldFont ??= new Font(_transcript.Font, FontStyle.Bold);
        // "t" is the culture's short time, e.g. "14:05" or "2:05 PM".
        _transcript.AppendText($"{(line.IsMine ? Strings.ChatYou : _remoteName)} · {line.Time:t}\n");
        _transcript.SelectionColor = Theme.Text;
        // Resets to the plain font so the message body is not bold.
        _transcript.SelectionFont = _transcript.Font;
        _transcript.AppendText(line.Text + "\n\n");
        _transcript.ScrollToCaret();
    }

    /// <summary>Appends a notice in a colour distinct from the operator and remote lines.</summary>
    private void AppendBroken(string message)
    {
        _transcript.SelectionStart = _transcript.TextLength;
        _transcript.SelectionColor = Color.FromArgb(179, 52, 52);
        _transcript.SelectionFont = new Font(_transcript.Font, FontStyle.Italic);
        _transcript.AppendText(message + "\n\n");
        _transcript.ScrollToCaret();
    }

    private void OnSendClick(object? sender, EventArgs e)
    {
        _ = SendCurrentAsync();
    }

    private void OnInputKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Enter)
        {
            // Enter sends, like every chat client.
            e.SuppressKeyPress = true;
            _ = SendCurrentAsync();
        }
    }
}
