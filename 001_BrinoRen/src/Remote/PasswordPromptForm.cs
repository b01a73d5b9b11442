using BrinoRen.UI;

namespace BrinoRen.Remote;

/// <summary>Asks for the unattended-access password of a host, with the reason and a "remember" box.</summary>
internal sealed class PasswordPromptForm : Form
{
    private readonly TextBox _passwordTextBox;
    private readonly CheckBox _rememberCheckBox;

    public PasswordPromptForm(string targetName, string message, bool remember)
    {
        _passwordTextBox = new TextBox { Width = 280, UseSystemPasswordChar = true };
        _rememberCheckBox = new CheckBox { Text = "Remember this password", AutoSize = true, Checked = remember, Margin = new Padding(0, 8, 0, 0) };
        // The shared dialog builder adds the message, text box and check box top-down in this
        // order, above the buttons.
        BuildDialog(this, "Password for " + targetName, "Connect",
            new Label { Text = message, AutoSize = true, MaximumSize = new Size(360, 0), Margin = new Padding(0, 0, 0, 10) },
            _passwordTextBox, _rememberCheckBox);
    }

    /// <summary>Lays out a small modal dialog: the controls top-down, then the OK and Cancel buttons.</summary>
    internal static void BuildDialog(Form form, string title, string okText, params Control[] fields)
    {
        // Sizes in this dialog are for 96 DPI; Dpi mode scales them to the monitor the dialog
        // opens on.
        form.AutoScaleDimensions = new SizeF(96f, 96f);
        form.AutoScaleMode = AutoScaleMode.Dpi;
        form.Text = title;
        form.FormBorderStyle = FormBorderStyle.FixedDialog; form.StartPosition = FormStartPosition.CenterParent;
        form.MinimizeBox = false; form.MaximizeBox = false; form.ShowInTaskbar = false; form.AutoSize = true;
        form.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        FlowLayoutPanel layout = new() { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(20) };
        layout.Controls.AddRange(fields);
        FlowLayoutPanel buttons = new() { AutoSize = true, Margin = new Padding(0, 14, 0, 0) };
        // The buttons' DialogResult closes the modal dialog and sets its result, so no click
        // handlers are needed.
        Button ok = new() { Text = okText, AutoSize = true, MinimumSize = new Size(90, 30), DialogResult = DialogResult.OK };
        Button cancel = new() { Text = "Cancel", AutoSize = true, MinimumSize = new Size(90, 30), DialogResult = DialogResult.Cancel };
        buttons.Controls.AddRange(new Control[] { ok, cancel });
        layout.Controls.Add(buttons);
        form.Controls.Add(layout);
        // Enter triggers OK and Esc triggers Cancel, even while the password box has focus.
        form.AcceptButton = ok; form.CancelButton = cancel;
        // Runs after every control has been added to the form.
        Theme.Apply(form);
    }

    public string Password => _passwordTextBox.Text;

    public bool Remember => _rememberCheckBox.Checked;
}
