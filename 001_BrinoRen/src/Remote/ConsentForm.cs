/*
 * Asks the host user to approve a viewer's session and exposes the outcome as a Task<bool> through
 * Decision. The constructor stacks labels and a button row in a top-down flow panel whose sizes
 * are DPI-scaled through S. OnShown starts a one-second timer, and each tick counts down, updates
 * both button captions, enables Accept once the delay has passed and rejects at zero. Answer and
 * OnFormClosed both complete the same TaskCompletionSource with TrySetResult, so the first outcome
 * sticks and later attempts are ignored.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using Localization;
using System.Windows.Forms;
using System.Windows.Forms.Layout;
using BrinoRen.Shared;
using BrinoRen.UI;
using Timer = System.Windows.Forms.Timer;

namespace BrinoRen.Remote;

// Shown while the host awaits the viewer's session request. Accept auto-enables
// after 3s; Reject is the default and the form times out (= reject) after 30.
internal sealed class ConsentForm : Form
{
    private const int TimeoutSeconds = 30;
    private const int AcceptDelaySeconds = 3;
    private readonly Button _acceptButton;
    private readonly Button _rejectButton;
    /// <summary>
    /// RunContinuationsAsynchronously keeps code awaiting Decision from running inline inside
    /// TrySetResult, so Answer can still reach Close before that code runs.
    /// </summary>
    private readonly TaskCompletionSource<bool> _decision = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly Timer _timer = new() { Interval = 1000 };
    /// <summary>
    /// Decremented once per tick; 30 ticks of 1000 ms give the 30-second limit.
    /// </summary>
    private int _remainingSeconds = TimeoutSeconds;

    public ConsentForm(string viewerName, string viewerId, string passwordDisplay, bool statusOnly = false)
    {
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = Strings.App();
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MinimizeBox = false;
        MaximizeBox = false;
        TopMost = true;
        ShowInTaskbar = true;
        BackColor = Color.White;
        Font = new Font(Strings.FontFamily(), 9.5f);
        // Size to content to the monitor's actual DPI, instead of leaving
        // buttons clipped on high-DPI screens.
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        // Only the width is floored; a height of 0 leaves the height entirely to AutoSize.
        MinimumSize = new Size(S(470), 0);

        var messageWidth = S(430);
        // An id that fails validation is replaced by a placeholder rather than shown as received.
        var idDisplay = RelayProtocol.IsValidRemoteId(viewerId)
            ? RelayProtocol.FormatRemoteId(viewerId)
            : Strings.UnknownValue();
        idDisplay += statusOnly ? Strings.ConsentRemoteSession() : Strings.ConsentPasswordRequest();

        var header = new Label
        {
            Text = Strings.ConsentTitle(),
            Font = new Font(Strings.FontFamily(), 13F, FontStyle.Bold),
            ForeColor = Color.FromArgb(25, 39, 67),
            AutoSize = true,
            MaximumSize = new Size(messageWidth, 0),
            Margin = new Padding(0, 0, 0, S(12))
        };

        var message = new Label
        {
            Text = $"{Strings.ConsentMessageStart()}{viewerName}{Strings.ConsentMessageIdLead()}{idDisplay}{Strings.ConsentMessageIdEnd()}"
                + Strings.ConsentMessageBody()
                + (statusOnly ? Strings.ConsentStatusOnlyNote() : Strings.ConsentControlNote())
                + Strings.ConsentMessageEnd(),
            AutoSize = true,
            MaximumSize = new Size(messageWidth, 0),
            Margin = new Padding(0, 0, 0, S(12)),
            ForeColor = statusOnly ? Color.Empty : Color.FromArgb(179, 52, 52)
        };

        var approvalNotice = new Label
        {
            Text = Strings.ConsentApprovalNotice(),
            AutoSize = true,
            MaximumSize = new Size(messageWidth, 0),
            Padding = new Padding(S(10), S(8), S(10), S(8)),
            Margin = new Padding(0, 0, 0, S(12)),
            BackColor = Color.FromArgb(253, 241, 220),
            ForeColor = Color.FromArgb(110, 66, 0),
            Font = new Font(Strings.FontFamily(), 9.5F, FontStyle.Bold)
        };

        var passwordLabel = new Label
        {
            Text = Strings.ConsentPasswordLabel() + passwordDisplay,
            Font = new Font(Strings.MonoFamily(), 11F, FontStyle.Bold),
            ForeColor = Theme.Accent,
            AutoSize = true,
            MaximumSize = new Size(messageWidth, 0),
            Margin = new Padding(0, 0, 0, S(16))
        };

        _acceptButton = new Button
        {
            Text = $"{Strings.ConsentAcceptPrefix()}{AcceptDelaySeconds}{Strings.SecondsSuffix()}",
            Enabled = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(S(20), S(8), S(20), S(8)),
            Margin = new Padding(0, 0, S(10), 0),
            FlatStyle = FlatStyle.Flat,
            BackColor = Theme.Accent,
            ForeColor = Color.White
        };
        _rejectButton = new Button
        {
            Text = $"{Strings.ConsentRejectPrefix()}{TimeoutSeconds}{Strings.SecondsSuffix()}",
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(S(20), S(8), S(20), S(8)),
            Margin = new Padding(0)
        };
        _acceptButton.Click += (_, _) => Answer(true);
        _rejectButton.Click += (_, _) => Answer(false);

        var buttonRow = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = new Padding(0),
            Anchor = AnchorStyles.Right
        };
        buttonRow.Controls.AddRange(new Control[] { _acceptButton, _rejectButton });

        var container = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(S(22), S(18), S(22), S(18)),
            Dock = DockStyle.Fill,
            WrapContents = false
        };
        container.Controls.AddRange(new Control[]
        {
            header, message, approvalNotice, passwordLabel, buttonRow
        });
        Controls.Add(container);

        // Escape and the close box both lead to rejection, and Enter presses Reject because it
        // holds the initial focus.
        CancelButton = _rejectButton;
        ActiveControl = _rejectButton;
        _timer.Tick += OnTick;
        Theme.StyleFormAndChildren(this);
    }

    /// <summary>
    /// Completes once: true only from the Accept click, false from Reject, the timeout or any
    /// close.
    /// </summary>
    public Task<bool> Decision => _decision.Task;

    protected override void OnShown(EventArgs args)
    {
        base.OnShown(args);
        _timer.Start();
        Activate();
        // SetForegroundWindow is unreliable from a background process, so
        // momentarily re-assert topmost to pop above the streaming fullscreen
        // host window (a plain TopMost alone leaves us behind it).
        NativeMethods.ForceTopmost(Handle, true);
        System.Media.SystemSounds.Exclamation.Play();
    }

    protected override void OnFormClosed(FormClosedEventArgs args)
    {
        // After Answer has already set a result, the TrySetResult below does nothing.
        _timer.Dispose();
        _decision.TrySetResult(false); // closing any other way counts as a rejection
        base.OnFormClosed(args);
    }

    private void Answer(bool accepted)
    {
        // Stopping first prevents a pending tick from calling Answer again while the form closes.
        _timer.Stop();
        _decision.TrySetResult(accepted);
        Close();
    }

    /// <summary>
    /// Scales a 96-DPI pixel value to the current monitor with truncating integer division; at 144
    /// DPI, S(470) = 470 * 144 / 96 = 705.
    /// </summary>
    private int S(int px) => px * DeviceDpi / 96;

    private void OnTick(object sender, EventArgs args)
    {
        _remainingSeconds--;
        _rejectButton.Text = $"{Strings.ConsentRejectPrefix()}{_remainingSeconds}{Strings.SecondsSuffix()}";

        // Equals the delay minus the elapsed seconds. On the first tick remaining is 29, so
        // enableIn = 3 - 1 = 2; on the third tick remaining is 27, so enableIn = 0, Accept becomes
        // enabled and shows the bare caption.
        var enableIn = AcceptDelaySeconds
            - (TimeoutSeconds - _remainingSeconds);
        _acceptButton.Enabled = enableIn <= 0;
        _acceptButton.Text = enableIn <= 0
            ? Strings.ConsentAcceptBare()
            : $"{Strings.ConsentAcceptPrefix()}{enableIn}{Strings.SecondsSuffix()}";

        // Reached on the 30th tick, when remaining drops to 0.
        if (_remainingSeconds <= 0)
        {
            Answer(false); // no answer within the limit = rejection
        }
    }
}
