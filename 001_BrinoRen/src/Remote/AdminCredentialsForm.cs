using BrinoRen.UI;

namespace BrinoRen.Remote;

/// <summary>Asks for an administrator account of the host, sent for the host to elevate with.</summary>
internal sealed class AdminCredentialsForm : Form
{
    private readonly TextBox _userTextBox;
    private readonly TextBox _passwordTextBox;

    public AdminCredentialsForm(string targetName)
    {
        _userTextBox = new TextBox { Width = 280 };
        _passwordTextBox = new TextBox { Width = 280, UseSystemPasswordChar = true };
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "Administrator login on " + targetName;
        FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false; MaximizeBox = false; ShowInTaskbar = false; AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        FlowLayoutPanel layout = new() { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(20) };
        layout.Controls.Add(new Label { Text = "An administrator account of " + targetName + ":", AutoSize = true, MaximumSize = new Size(360, 0), Margin = new Padding(0, 0, 0, 10) });
        layout.Controls.Add(new Label { Text = "User name", AutoSize = true });
        layout.Controls.Add(_userTextBox);
        layout.Controls.Add(new Label { Text = "Password", AutoSize = true, Margin = new Padding(0, 8, 0, 0) });
        layout.Controls.Add(_passwordTextBox);
        FlowLayoutPanel buttons = new() { AutoSize = true, Margin = new Padding(0, 14, 0, 0) };
        Button ok = new() { Text = "Send", AutoSize = true, MinimumSize = new Size(90, 30), DialogResult = DialogResult.OK };
        Button cancel = new() { Text = "Cancel", AutoSize = true, MinimumSize = new Size(90, 30), DialogResult = DialogResult.Cancel };
        buttons.Controls.AddRange(new Control[] { ok, cancel });
        layout.Controls.Add(buttons);
        Controls.Add(layout);
        AcceptButton = ok; CancelButton = cancel;
        Theme.Apply(this);
    }

    public string UserName => _userTextBox.Text.Trim();

    public string Password => _passwordTextBox.Text;
}
