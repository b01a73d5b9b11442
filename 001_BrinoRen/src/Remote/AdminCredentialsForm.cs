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
        PasswordPromptForm.BuildDialog(this, "Administrator login on " + targetName, "Send",
            new Label { Text = "An administrator account of " + targetName + ":", AutoSize = true, MaximumSize = new Size(360, 0), Margin = new Padding(0, 0, 0, 10) },
            new Label { Text = "User name", AutoSize = true },
            _userTextBox,
            new Label { Text = "Password", AutoSize = true, Margin = new Padding(0, 8, 0, 0) },
            _passwordTextBox);
    }

    public string UserName => _userTextBox.Text.Trim();

    public string Password => _passwordTextBox.Text;
}
