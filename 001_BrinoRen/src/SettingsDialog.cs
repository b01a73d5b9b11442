/*
 * Builds a modal settings dialog from values passed in by the caller, and exposes what the user
 * edited through read-only properties that read the controls directly. The constructor creates
 * each input and fills it from the arguments. It wires the event handlers and stacks everything
 * under section headings and help labels in one fixed-width column, with sizes scaled by D. The OK
 * handler checks the allowed caller IDs, then the license key length, then the relay address, and
 * closes with OK only after all three pass. The unattended-setup button skips those checks and
 * closes with OK at once. An update check runs asynchronously and shares its cancellation source
 * with Dispose, so closing the form cancels a pending check.
 */
using System.Runtime.InteropServices;
using BrinoRen.Remote;
using BrinoRen.Shared;
using BrinoRen.UI;
using StringTable = jc.rz;

namespace BrinoRen;

internal sealed class SettingsDialog : Form
{
    private readonly TextBox _addressTextBox;
    private readonly CheckBox _suggestSaveCheckBox;
    private readonly CheckBox _clipboardEnabledCheckBox;
    private readonly NumericUpDown _maxConnections;
    private readonly TextBox _recordingFolderTextBox;
    private readonly Button _checkUpdatesButton;
    private readonly CheckBox _onlyAllowedCheckBox;
    private readonly TextBox _allowedIdsTextBox;
    private readonly TextBox _licenseTextBox;
    /// <summary>
    /// Relay address as it was when the dialog opened. The unattended-setup button puts it back if
    /// the edited address does not parse.
    /// </summary>
    private readonly string _originalRelayServer;
    /// <summary>
    /// Cancellation source of the update check in progress, or null. Dispose cancels it, and the
    /// check clears it in its finally block.
    /// </summary>
    private CancellationTokenSource? _updateCheckCancellation;

    public SettingsDialog(string relayServer, string defaultRelayServer, bool suggestSaveAfterConnection, bool clipboardEnabled,
        int maxConcurrentOutgoing, string recordingFolder, string deviceIdentifier, bool relayLocked,
        CallerPolicy? callerPolicy = null, bool organizationPolicyLocked = false, string licenseKey = "")
    {
        _addressTextBox = new TextBox { Dock = DockStyle.Fill, MaxLength = 260, Font = new Font(StringTable.aX(), 11F), Margin = new Padding(0, 6, 0, 6) };
        _suggestSaveCheckBox = new CheckBox
        {
            Text = StringTable.ax(),
            AutoSize = true,
            Margin = new Padding(0, 6, 0, 0)
        };
        _clipboardEnabledCheckBox = new CheckBox
        {
            Text = StringTable.aY(),
            AutoSize = true,
            Margin = new Padding(0, 4, 0, 0)
        };
        _maxConnections = new NumericUpDown
        {
            Minimum = 1, Maximum = 8, Width = 70,
            Margin = new Padding(0, 4, 0, 0)
        };
        _recordingFolderTextBox = new TextBox { ReadOnly = true, Dock = DockStyle.Fill, Margin = new Padding(0, 4, 0, 4) };
        _checkUpdatesButton = new Button
        {
            Text = StringTable.ay(),
            AutoSize = true,
            MinimumSize = new Size(0, 30),
            Margin = new Padding(0, 0, 0, 4),
            Enabled = AppUpdateChecker.IsConfigured
        };
        _onlyAllowedCheckBox = new CheckBox { Text = StringTable.aZ(), AutoSize = true, Margin = new Padding(0, 4, 0, 4) };
        _allowedIdsTextBox = new TextBox
        {
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            AcceptsReturn = true,
            Dock = DockStyle.Fill,
            Height = 90,
            Font = new Font(StringTable.aX(), 10F),
            Margin = new Padding(18, 0, 0, 4)
        };
        _licenseTextBox = new TextBox
        {
            Dock = DockStyle.Fill,
            Font = new Font(StringTable.aX(), 10F),
            CharacterCasing = CharacterCasing.Upper,
            MaxLength = 64,
            Margin = new Padding(0, 0, 0, 4)
        };

        _originalRelayServer = relayServer;

        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = StringTable.az();
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        BackColor = Color.White;
        Font = new Font(StringTable.E(), 9F);
        // Rescales the raw width of 70 set in the initializer to the current DPI.
        _maxConnections.Width = D(70);

        var root = new TableLayoutPanel
        {
            AutoSize = true,
            ColumnCount = 1,
            Padding = new Padding(D(20)),
            BackColor = Color.White
        };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, D(460)));
        root.Controls.Add(Section(StringTable.BA()));
        _suggestSaveCheckBox.Checked = suggestSaveAfterConnection;
        root.Controls.Add(_suggestSaveCheckBox);
        root.Controls.Add(HelpText(StringTable.Ba(), new Padding(18, 2, 0, 18)));

        root.Controls.Add(Section(StringTable.BB()));
        // NumericUpDown throws when Value falls outside Minimum..Maximum, so the stored value is
        // clamped first. For example, 0 becomes 1 and 12 becomes 8.
        _maxConnections.Value = Math.Clamp(maxConcurrentOutgoing, (int)_maxConnections.Minimum, (int)_maxConnections.Maximum);
        var connectionRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        connectionRow.Controls.Add(new Label { Text = StringTable.Bb(), AutoSize = true, Margin = new Padding(0, 8, 8, 0) });
        connectionRow.Controls.Add(_maxConnections);
        root.Controls.Add(connectionRow);

        _clipboardEnabledCheckBox.Checked = clipboardEnabled;
        root.Controls.Add(_clipboardEnabledCheckBox);
        root.Controls.Add(HelpText(StringTable.BC(), new Padding(18, 2, 0, 12)));

        root.Controls.Add(Section(StringTable.Bc()));
        _recordingFolderTextBox.Text = recordingFolder;
        var recordingRow = new TableLayoutPanel
        {
            AutoSize = true,
            ColumnCount = 2,
            Margin = new Padding(0, 0, 0, 4)
        };
        recordingRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        recordingRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        var browseRecordingButton = new Button
        {
            Text = StringTable.BD(),
            AutoSize = true,
            MinimumSize = new Size(0, 28),
            Margin = new Padding(8, 4, 0, 4)
        };
        // The folder box is read-only, so this browser is the only way to change it. The browser
        // starts at the current folder if it exists, and otherwise at
        // SessionRecorder.DefaultFolder.
        browseRecordingButton.Click += (_, _) =>
        {
            using var browser = new FolderBrowserDialog
            {
                Description = StringTable.HS(),
                SelectedPath = Directory.Exists(_recordingFolderTextBox.Text) ? _recordingFolderTextBox.Text : SessionRecorder.DefaultFolder
            };
            if (browser.ShowDialog(this) == DialogResult.OK)
                _recordingFolderTextBox.Text = browser.SelectedPath;
        };
        recordingRow.Controls.Add(_recordingFolderTextBox, 0, 0);
        recordingRow.Controls.Add(browseRecordingButton, 1, 0);
        root.Controls.Add(recordingRow);
        root.Controls.Add(HelpText(StringTable.Bd(), new Padding(0, 0, 0, 14)));

        root.Controls.Add(Section(StringTable.BE()));
        _allowedIdsTextBox.Height = D(90);
        _onlyAllowedCheckBox.Checked = callerPolicy?.OnlyAllowed ?? false;
        // With no policy the box gets a text from StringTable. Otherwise it shows the allowed IDs
        // as written by CallerPolicy.Format.
        _allowedIdsTextBox.Text = callerPolicy == null ? StringTable.e() : CallerPolicy.Format(callerPolicy.AllowedIds);
        // The ID list is editable only while the checkbox is ticked and no organization policy
        // locks it. When locked, the checkbox itself is disabled, so the CheckedChanged handler
        // below cannot re-enable the list.
        _allowedIdsTextBox.Enabled = _onlyAllowedCheckBox.Checked && !organizationPolicyLocked;
        _onlyAllowedCheckBox.Enabled = !organizationPolicyLocked;
        _onlyAllowedCheckBox.CheckedChanged += (_, _) => _allowedIdsTextBox.Enabled = _onlyAllowedCheckBox.Checked;
        root.Controls.Add(_onlyAllowedCheckBox);
        root.Controls.Add(_allowedIdsTextBox);
        root.Controls.Add(HelpText(organizationPolicyLocked ? StringTable.BF() : StringTable.Be(), new Padding(18, 2, 0, 14)));

        root.Controls.Add(Section(StringTable.Bf()));
        root.Controls.Add(new Label
        {
            Text = deviceIdentifier,
            AutoSize = true,
            MaximumSize = new Size(D(460), 0),
            Margin = new Padding(0, 0, 0, 6)
        });
        root.Controls.Add(HelpText(StringTable.BG(), new Padding(0, 0, 0, 8)));
        var configureUnattendedButton = new Button
        {
            Text = StringTable.Bg(),
            AutoSize = true,
            MinimumSize = new Size(0, 30),
            Margin = new Padding(0, 0, 0, 14)
        };
        // Sets ConfigureUnattendedRequested and closes with OK without running the OK button's
        // checks. An unparsable address is first replaced with _originalRelayServer, so
        // RelayServer never returns it on this path.
        configureUnattendedButton.Click += (_, _) =>
        {
            ConfigureUnattendedRequested = true;
            if (!RelayProtocol.TryParseEndpoint(_addressTextBox.Text, out _, out _))
                _addressTextBox.Text = _originalRelayServer;
            DialogResult = DialogResult.OK;
            Close();
        };
        root.Controls.Add(configureUnattendedButton);

        root.Controls.Add(Section(StringTable.BH()));
        _licenseTextBox.Text = licenseKey;
        // The placeholder and the help text below both depend on whether LocalStore has a
        // non-empty default license key.
        _licenseTextBox.PlaceholderText = LocalStore.DefaultLicenseKey.Length > 0
            ? StringTable.BI()
            : StringTable.Bh();
        root.Controls.Add(_licenseTextBox);
        root.Controls.Add(HelpText((LocalStore.DefaultLicenseKey.Length > 0 ? StringTable.BJ() : StringTable.Bi()) + StringTable.Bj(),
            new Padding(0, 2, 0, 14)));

        root.Controls.Add(Section(StringTable.BK()));
        _checkUpdatesButton.Click += async (_, _) => await CheckUpdatesAsync();
        root.Controls.Add(_checkUpdatesButton);
        root.Controls.Add(HelpText(AppUpdateChecker.IsConfigured ? StringTable.BL() : StringTable.Bk(), new Padding(0, 0, 0, 14)));

        // Operators normally use the built-in server; the address is an
        // advanced setting and a shared-device configuration can lock it.
        bool storeRelayLocked = LocalStore.RelayLocked;
        // The saved server differs from the default, compared ignoring case. When the advanced
        // section is shown, this adds a note naming the current server.
        bool relayChanged = !string.Equals(relayServer, defaultRelayServer, StringComparison.OrdinalIgnoreCase);
        LinkLabel advancedToggle = new()
        {
            Text = StringTable.Bl(),
            AutoSize = true,
            LinkBehavior = LinkBehavior.HoverUnderline,
            Margin = new Padding(0, 0, 0, 6)
        };
        // Starts hidden. Clicking the toggle or entering an invalid address on OK makes it
        // visible.
        TableLayoutPanel advancedPanel = new()
        {
            AutoSize = true,
            ColumnCount = 1,
            Dock = DockStyle.Fill,
            Visible = false,
            Margin = new Padding(0, 0, 0, 12),
            BackColor = Color.FromArgb(247, 249, 252),
            Padding = new Padding(10)
        };
        advancedPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        advancedPanel.Controls.Add(Section(StringTable.BM()));
        // The relayLocked argument only adds a sentence to this help text. Hiding the whole
        // advanced section depends on LocalStore.RelayLocked instead.
        advancedPanel.Controls.Add(HelpText(StringTable.Bm() + (relayLocked ? StringTable.BN() : StringTable.e()), new Padding(0)));
        _addressTextBox.Text = relayServer;
        advancedPanel.Controls.Add(_addressTextBox);
        FlowLayoutPanel advancedButtons = new()
        {
            AutoSize = true,
            WrapContents = false,
            Margin = new Padding(0)
        };
        Button resetAddressButton = new() { Text = StringTable.Bn(), AutoSize = true, MinimumSize = new Size(0, 28) };
        // Only fills the text box. The default is saved only if the dialog is then accepted with
        // OK.
        resetAddressButton.Click += (_, _) => _addressTextBox.Text = defaultRelayServer;
        advancedButtons.Controls.Add(resetAddressButton);
        advancedButtons.Controls.Add(new Label
        {
            Text = StringTable.BO() + defaultRelayServer,
            AutoSize = true,
            ForeColor = Color.FromArgb(105, 117, 139),
            Margin = new Padding(8, 7, 0, 0)
        });
        advancedPanel.Controls.Add(advancedButtons);
        advancedToggle.LinkClicked += (_, _) =>
        {
            // The link text switches between two StringTable prefixes, chosen by visibility,
            // followed by a common suffix.
            advancedPanel.Visible = !advancedPanel.Visible;
            advancedToggle.Text = (advancedPanel.Visible ? StringTable.HT() : StringTable.Hs()) + StringTable.Ht();
        };
        // When LocalStore reports the relay as locked, neither the toggle nor the panel is added.
        // The address box still holds relayServer, and OK still validates it.
        if (!storeRelayLocked)
        {
            root.Controls.Add(advancedToggle);
            root.Controls.Add(advancedPanel);
        }
        if (relayChanged && !storeRelayLocked)
        {
            root.Controls.Add(HelpText(StringTable.Bo() + relayServer, new Padding(0, 0, 0, 12)));
        }

        var buttonRow = new FlowLayoutPanel
        {
            AutoSize = true,
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            Margin = new Padding(0)
        };
        var cancelButton = new Button { Text = StringTable.J(), AutoSize = true, MinimumSize = new Size(90, 30), DialogResult = DialogResult.Cancel };
        var okButton = new Button { Text = StringTable.BP(), AutoSize = true, MinimumSize = new Size(90, 30) };
        // The checks run in order and each failure returns without closing. Caller IDs are checked
        // only when that option is enabled and ticked. The license key is then checked, then the
        // relay address.
        okButton.Click += (_, _) =>
        {
            if (_onlyAllowedCheckBox.Enabled && _onlyAllowedCheckBox.Checked)
            {
                // The warning lists at most the first ten invalid IDs, joined with a StringTable
                // separator.
                var invalidIds = CallerPolicy.ParseInvalid(_allowedIdsTextBox.Text);
                if (invalidIds.Count > 0)
                {
                    MessageBox.Show(this, StringTable.CT() + string.Join(StringTable.aR(), invalidIds.Take(10)),
                        StringTable.az(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    _allowedIdsTextBox.Focus();
                    return;
                }
                // An empty allowed list with only-allowed ticked needs explicit confirmation. The
                // default button is No, so pressing Enter keeps the dialog open.
                if (CallerPolicy.Parse(_allowedIdsTextBox.Text).Count == 0 && MessageBox.Show(this,
                    StringTable.HU(), StringTable.az(), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                    return;
            }
            // Length is taken after LocalStore.NormalizeLicenseKey. An empty key is accepted,
            // lengths 1 to 7 are rejected, and 8 or more pass.
            if (LicenseKey.Length > 0 && LicenseKey.Length < 8)
            {
                MessageBox.Show(this, StringTable.Hu(), StringTable.az(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _licenseTextBox.Focus();
                return;
            }
            if (!RelayProtocol.TryParseEndpoint(_addressTextBox.Text, out _, out _))
            {
                // The advanced panel is revealed first so the focused address box is visible to
                // the user.
                advancedPanel.Visible = true;
                MessageBox.Show(this, StringTable.HV(), StringTable.az(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _addressTextBox.Focus();
                return;
            }
            DialogResult = DialogResult.OK;
            Close();
        };
        // With RightToLeft flow the first control added sits rightmost, so Cancel ends up to the
        // right of OK.
        buttonRow.Controls.Add(cancelButton);
        buttonRow.Controls.Add(okButton);
        root.Controls.Add(buttonRow);

        Controls.Add(root);
        // Enter triggers the OK handler with its checks. The allowed-ID box accepts Return, so
        // Enter there adds a line instead.
        AcceptButton = okButton;
        CancelButton = cancelButton;
        Theme.Apply(this);
    }

    /// <summary>
    /// Converts a size given at 96 DPI to the form's current DPI with truncating integer math. For
    /// example, at 144 DPI D(70) is 70 * 144 / 96 = 105, and at 120 DPI D(90) is 112.
    /// </summary>
    private int D(int value) => value * DeviceDpi / 96;

    protected override void Dispose(bool disposing)
    {
        // Cancels a running update check so its awaited call stops. The catch filtered on
        // IsDisposed then swallows the cancellation quietly.
        if (disposing)
            _updateCheckCancellation?.Cancel();
        base.Dispose(disposing);
    }


    public string RelayServer => _addressTextBox.Text.Trim();
    public bool SuggestSaveAfterConnection => _suggestSaveCheckBox.Checked;
    /// <summary>
    /// Returns null when the checkbox is disabled by an organization lock. Otherwise it builds a
    /// policy from the checkbox and the parsed ID list.
    /// </summary>
    public CallerPolicy? CallerPolicy => !_onlyAllowedCheckBox.Enabled ? null :
        new CallerPolicy(_onlyAllowedCheckBox.Checked, CallerPolicy.Parse(_allowedIdsTextBox.Text));
    public bool ClipboardEnabledByDefault => _clipboardEnabledCheckBox.Checked;
    public int MaxConcurrentOutgoing => (int)_maxConnections.Value;
    public string RecordingFolder => _recordingFolderTextBox.Text.Trim();
    public string LicenseKey => LocalStore.NormalizeLicenseKey(_licenseTextBox.Text);
    public bool ConfigureUnattendedRequested { get; private set; }

    private static Label Section(string text)
    {
        return new Label
        {
            Text = text,
            AutoSize = true,
            Font = new Font(StringTable.E(), 10.5F, FontStyle.Bold),
            ForeColor = Color.FromArgb(25, 39, 67),
            Margin = new Padding(0, 0, 0, 4)
        };
    }

    /// <summary>
    /// Labels are capped at D(440) wide so long text wraps. A height of 0 leaves the height
    /// unlimited.
    /// </summary>
    private Label HelpText(string text, Padding margin)
    {
        return new Label
        {
            Text = text,
            AutoSize = true,
            MaximumSize = new Size(D(440), 0),
            ForeColor = Color.FromArgb(105, 117, 139),
            Margin = margin
        };
    }

    /// <summary>
    /// Passed as the progress callback to AppUpdateUi.ConfirmAndInstallAsync. It writes the
    /// percentage between two StringTable texts on the update button.
    /// </summary>
    private void SetUpdateCheckProgress(int percent)
    {
        _checkUpdatesButton.Text = StringTable.Bp() + percent + StringTable.BQ();
    }

    /// <summary>
    /// The button stays disabled for the whole run, which prevents overlapping checks from this
    /// dialog. The finally block restores the button's text and enabled state.
    /// </summary>
    private async Task CheckUpdatesAsync()
    {
        using CancellationTokenSource cancellation = new();
        _updateCheckCancellation = cancellation;
        _checkUpdatesButton.Enabled = false;
        _checkUpdatesButton.Text = StringTable.Hv();
        try
        {
            AppUpdateRelease? release = await AppUpdateChecker.CheckAsync(cancellation.Token);
            // The form can be closed while CheckAsync is awaited. Showing a message box with a
            // disposed owner is avoided by returning here.
            if (IsDisposed)
                return;
            // A null release means nothing newer was found. The message shows
            // Application.ProductVersion.
            if (release == null)
            {
                MessageBox.Show(this, StringTable.HW() + Application.ProductVersion + StringTable.CX(),
                    StringTable.BK(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Owner is used only when it is a Form1. Without one, ShowUpdate is skipped and zero
            // active sessions are passed.
            var owner = Owner as Form1;
            owner?.ShowUpdate(release);
            _checkUpdatesButton.Text = StringTable.Hw();
            // The application exits only when the confirm-and-install call returns true.
            if (await AppUpdateUi.ConfirmAndInstallAsync(this, release, owner?.ActiveSessionCount ?? 0, SetUpdateCheckProgress))
                Application.Exit();
        }
        catch (OperationCanceledException) when (IsDisposed)
        {
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException or
            InvalidDataException or InvalidOperationException or OperationCanceledException)
        {
            // This catch also handles OperationCanceledException while the form is still open,
            // such as a cancellation that did not come from Dispose. The failure is shown through
            // AppUpdateChecker.DescribeFailure.
            if (!IsDisposed)
                MessageBox.Show(this, StringTable.HX() + AppUpdateChecker.DescribeFailure(ex), StringTable.BK(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            // The field is cleared before the using declaration disposes the source at method end.
            // This keeps Dispose from calling Cancel on a disposed source, which would throw
            // ObjectDisposedException.
            if (ReferenceEquals(_updateCheckCancellation, cancellation))
                _updateCheckCancellation = null;
            if (!IsDisposed)
            {
                _checkUpdatesButton.Text = StringTable.ay();
                _checkUpdatesButton.Enabled = AppUpdateChecker.IsConfigured;
            }
        }
    }
}
