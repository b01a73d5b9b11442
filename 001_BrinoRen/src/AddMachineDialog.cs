/*
 * A modal form that collects a machine name, ID, user name, notes and an optional password in a
 * two-column table whose row indexes are fixed in the constructor. The constructor takes its
 * titles, button texts and optional checkboxes from the mode. Save_Click checks the input through
 * the public properties, which read the text boxes again on every access, and only then sets
 * DialogResult.OK. After an OK close the caller reads the same properties, and Cancel closes
 * without any checks.
 */
using BrinoRen.Shared;
using BrinoRen.UI;

namespace BrinoRen;

/// <summary>
/// One dialog for adding, editing and saving machine profiles.
/// </summary>
internal sealed class AddMachineDialog : Form
{
    private static readonly Color InkColor = Color.FromArgb(25, 39, 67);
    private static readonly Color AccentColor = Theme.Accent;
    /// <summary>
    /// Supplied by the caller and run on the normalized machine ID during save; true blocks the
    /// save and leaves the dialog open.
    /// </summary>
    private readonly Func<string, bool> _isDuplicate;
    /// <summary>
    /// Field initializers run before the constructor body, so these boxes already exist when it
    /// fills and places them; each argument becomes the box's MaxLength.
    /// </summary>
    private readonly TextBox _nameTextBox = CreateTextBox(80);
    private readonly TextBox _machineIdTextBox = CreateTextBox(15);
    private readonly TextBox _userNameTextBox = CreateTextBox(80);
    private readonly TextBox _notesTextBox = CreateTextBox(500);
    private readonly TextBox _passwordTextBox = CreateTextBox(128);
    /// <summary>
    /// Added to the layout only when hasSavedPassword is true; otherwise it stays unchecked and
    /// ForgetPassword reads false.
    /// </summary>
    private readonly CheckBox _forgetPasswordCheckBox = new()
    {
        Text = "Forget saved password",
        AutoSize = true,
        Margin = new Padding(0, 0, 0, 8)
    };
    /// <summary>
    /// Placed only in SuggestAfterConnection mode, so in every other mode DontAskAgain reads false.
    /// </summary>
    private readonly CheckBox _dontAskAgainCheckBox = new()
    {
        Text = "Remember the password and do not ask again",
        AutoSize = true,
        Margin = new Padding(0, 4, 0, 8)
    };

    public AddMachineDialog(
        Func<string, bool> isDuplicate,
        MachineDialogMode mode = MachineDialogMode.Add,
        string initialName = "",
        string initialMachineId = "",
        string initialNotes = "",
        string initialUserName = "",
        bool hasSavedPassword = false,
        string? initialPassword = null)
    {
        _isDuplicate = isDuplicate;
        // Layout sizes below are given for 96 DPI and scaled from that base on higher-DPI screens.
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        // The tuple is window title, heading and save-button text; any mode other than Edit and
        // SuggestAfterConnection gets the Add texts.
        var (title, heading, actionText) = mode switch
        {
            MachineDialogMode.Edit => ("Edit machine", "Edit machine", "Save"),
            MachineDialogMode.SuggestAfterConnection => ("Save connection", "Save this connection?", "Save connection"),
            _ => ("Add machine", "Add machine", "Add machine")
        };
        Text = title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        // Only the post-connection prompt appears in the taskbar.
        ShowInTaskbar = mode == MachineDialogMode.SuggestAfterConnection;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        BackColor = Color.White;
        Font = new Font(UiText.FontFace, 9F);

        // Row 0 holds the heading, row 1 the subtitle, rows 2 to 6 the fields, row 7 the
        // forget-password box, row 8 the don't-ask box and row 9 the buttons; rows 7 and 8 stay
        // empty when their box isn't added.
        var layout = new TableLayoutPanel
        {
            AutoSize = true,
            ColumnCount = 2,
            RowCount = 10,
            Padding = new Padding(22),
            BackColor = Color.White
        };
        // Fixed widths: 100 for captions, 360 for inputs.
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 360));
        Controls.Add(layout);

        var headingLabel = new Label
        {
            Text = heading,
            AutoSize = true,
            ForeColor = InkColor,
            Font = new Font(UiText.FontFace, 14F, FontStyle.Bold),
            Margin = new Padding(0, 0, 0, 4)
        };
        layout.Controls.Add(headingLabel, 0, 0);
        layout.SetColumnSpan(headingLabel, 2);

        var subtitle = new Label
        {
            Text = mode == MachineDialogMode.SuggestAfterConnection
                ? "BrinoRen can keep this computer and the username for this tab."
                : UiText.Empty,
            AutoSize = true,
            MaximumSize = new Size(460, 0),
            ForeColor = Color.FromArgb(105, 117, 139),
            Margin = new Padding(0, 0, 0, 12)
        };
        layout.Controls.Add(subtitle, 0, 1);
        layout.SetColumnSpan(subtitle, 2);

        _nameTextBox.Text = initialName;
        // The stored ID is shown through FormatRemoteId, and MachineId passes the box text back
        // through NormalizeRemoteId, so validation and the caller see the normalized form.
        _machineIdTextBox.Text = RelayProtocol.FormatRemoteId(initialMachineId);
        _notesTextBox.Text = initialNotes;
        _userNameTextBox.Text = initialUserName;

        AddRow(layout, UiText.MachineNameLabel, _nameTextBox, 2);
        AddRow(layout, UiText.MachineIdLabel, _machineIdTextBox, 3);
        AddRow(layout, UiText.UserNameLabel, _userNameTextBox, 4);
        AddRow(layout, UiText.NotesLabel, _notesTextBox, 5);

        _passwordTextBox.UseSystemPasswordChar = true;
        // With a saved password the box starts empty unless initialPassword is given, and the hint
        // explains that typing replaces the saved one.
        _passwordTextBox.PlaceholderText = hasSavedPassword ? UiText.PasswordReplaceHint : UiText.OptionalPlaceholder;
        _passwordTextBox.Text = initialPassword ?? UiText.Empty;
        AddRow(layout, UiText.PasswordLabel, _passwordTextBox, 6);
        if (hasSavedPassword)
        {
            layout.Controls.Add(_forgetPasswordCheckBox, 1, 7);
        }

        if (mode == MachineDialogMode.SuggestAfterConnection)
        {
            // In the post-connection prompt the ID can't be edited.
            _machineIdTextBox.ReadOnly = true;
            layout.Controls.Add(_dontAskAgainCheckBox, 1, 8);
        }

        // RightToLeft places the first added control, the save button, at the right edge and the
        // cancel button to its left.
        var buttons = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft,
            Dock = DockStyle.Fill,
            AutoSize = true
        };
        var saveButton = new Button
        {
            Text = actionText,
            AutoSize = true,
            Height = 36,
            FlatStyle = FlatStyle.Flat,
            BackColor = AccentColor,
            ForeColor = Color.White,
            Font = new Font(UiText.FontFace, 9F, FontStyle.Bold),
            Padding = new Padding(10, 4, 10, 4),
            Cursor = Cursors.Hand
        };
        saveButton.Click += Save_Click;

        // Its DialogResult closes the form as Cancel without going through Save_Click.
        var cancelButton = new Button
        {
            Text = mode == MachineDialogMode.SuggestAfterConnection ? UiText.NoThanksButton : UiText.CancelButton,
            AutoSize = true,
            Height = 36,
            DialogResult = DialogResult.Cancel
        };

        buttons.Controls.Add(saveButton);
        buttons.Controls.Add(cancelButton);
        layout.Controls.Add(buttons, 0, 9);
        layout.SetColumnSpan(buttons, 2);

        // Enter runs Save_Click and Escape presses the cancel button.
        AcceptButton = saveButton;
        CancelButton = cancelButton;
        // Called last so the styling reaches every control added above.
        Theme.StyleFormAndChildren(this);
    }

    /// <summary>
    /// Each property reads and trims or normalizes the current box text again on every access.
    /// </summary>
    public string MachineName => _nameTextBox.Text.Trim();
    public string MachineId => RelayProtocol.NormalizeRemoteId(_machineIdTextBox.Text);
    public string Notes => _notesTextBox.Text.Trim();
    public string UserName => _userNameTextBox.Text.Trim();
    /// <summary>
    /// Not trimmed, so spaces count; an empty box gives null, meaning no new password was entered.
    /// </summary>
    public string? NewPassword => _passwordTextBox.Text.Length > 0 ? _passwordTextBox.Text : null;
    public bool ForgetPassword => _forgetPasswordCheckBox.Checked;
    public bool DontAskAgain => _dontAskAgainCheckBox.Checked;

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Focus is set here rather than in the constructor because the form must be visible to
        // take it.
        _nameTextBox.Focus();
        _nameTextBox.SelectAll();
    }

    /// <summary>
    /// Puts a bold caption in column 0 and the input in column 1 of the given row.
    /// </summary>
    private static void AddRow(TableLayoutPanel layout, string label, Control input, int row)
    {
        var caption = new Label
        {
            Text = label,
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Padding = new Padding(0, 6, 8, 0),
            ForeColor = InkColor,
            Font = new Font(UiText.FontFace, 9F, FontStyle.Bold),
            Margin = new Padding(0, 4, 8, 8)
        };

        layout.Controls.Add(caption, 0, row);

        input.Margin = new Padding(0, 3, 0, 8);
        layout.Controls.Add(input, 1, row);
    }

    private static TextBox CreateTextBox(int maxLength) => new()
    {
        Dock = DockStyle.Fill,
        MaxLength = maxLength,
        BorderStyle = BorderStyle.FixedSingle,
        Font = new Font(UiText.FontFace, 10F),
        Height = 30
    };

    private void Save_Click(object? sender, EventArgs e)
    {
        // Checks run in this order: required fields, ID format, duplicate ID; a failure shows a
        // warning and returns with the dialog still open.
        if (string.IsNullOrWhiteSpace(MachineName) || string.IsNullOrWhiteSpace(MachineId))
        {
            MessageBox.Show(this, UiText.MachineRequiredBody, UiText.MachineRequiredTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        if (!RelayProtocol.IsValidRemoteId(MachineId))
        {
            MessageBox.Show(this, UiText.MachineIdInvalidBody, UiText.MachineIdInvalidTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _machineIdTextBox.Focus();
            return;
        }

        if (_isDuplicate(MachineId))
        {
            MessageBox.Show(this, UiText.DuplicateMachineBody, UiText.DuplicateMachineTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _machineIdTextBox.Focus();
            return;
        }

        // Reached only after all three checks pass.
        DialogResult = DialogResult.OK;
        Close();
    }
}
