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
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "Password for " + targetName;
        FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false; MaximizeBox = false; ShowInTaskbar = false; AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        FlowLayoutPanel layout = new() { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(20) };
        layout.Controls.Add(new Label { Text = message, AutoSize = true, MaximumSize = new Size(360, 0), Margin = new Padding(0, 0, 0, 10) });
        layout.Controls.Add(_passwordTextBox);
        layout.Controls.Add(_rememberCheckBox);
        FlowLayoutPanel buttons = new() { AutoSize = true, Margin = new Padding(0, 14, 0, 0) };
        Button ok = new() { Text = "Connect", AutoSize = true, MinimumSize = new Size(90, 30), DialogResult = DialogResult.OK };
        Button cancel = new() { Text = "Cancel", AutoSize = true, MinimumSize = new Size(90, 30), DialogResult = DialogResult.Cancel };
        buttons.Controls.AddRange(new Control[] { ok, cancel });
        layout.Controls.Add(buttons);
        Controls.Add(layout);
        AcceptButton = ok; CancelButton = cancel;
        Theme.Apply(this);
    }

    public string Password => _passwordTextBox.Text;

    public bool Remember => _rememberCheckBox.Checked;
}
