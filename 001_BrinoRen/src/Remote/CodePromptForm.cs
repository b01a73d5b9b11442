/*
 * Shows a fixed, themed dialog that asks for a connection code, with Connect and Cancel buttons
 * that close it with OK or Cancel. The caller reads Code after ShowDialog returns.
 */
using BrinoRen.UI;

namespace BrinoRen.Remote;

/// <summary>A modal 7-digit connection-code prompt.</summary>
internal sealed class CodePromptForm : Form
{
    private readonly TextBox _codeTextBox;
    public CodePromptForm(string reason)
    {
        // MaxLength stops typing at 7 characters, but nothing here limits input to digits.
        _codeTextBox = new TextBox { Width = 160, MaxLength = 7, Font = new Font("Segoe UI", 16f) };
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        // reason is appended as given, while the body label below drops its leading whitespace.
        Text = LanHost.Tr("BrinoRen") + reason;
        FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterScreen;
        MinimizeBox = false; MaximizeBox = false; ShowInTaskbar = false; AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink; Font = new Font("Segoe UI", 9.5f);
        FlowLayoutPanel layout = new() { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            Padding = new Padding(20) };
        layout.Controls.Add(new Label { Text = LanHost.Tr("ConnectionCode"), AutoSize = true, Font = new Font("Segoe UI", 12f, FontStyle.Bold) });
        layout.Controls.Add(new Label { Text = reason.TrimStart() + LanHost.Tr("AskFollowingCodeSuffix"), AutoSize = true, MaximumSize = new Size(360, 0),
            Margin = new Padding(0, 6, 0, 10) });
        layout.Controls.Add(_codeTextBox);
        FlowLayoutPanel buttons = new() { AutoSize = true, Margin = new Padding(0, 14, 0, 0) };
        // Setting DialogResult on each button closes the modal form with that result without any
        // click handler.
        Button ok = new() { Text = LanHost.Tr("Connect"), AutoSize = true, MinimumSize = new Size(90, 30), DialogResult = DialogResult.OK };
        Button cancel = new() { Text = LanHost.Tr("Cancel"), AutoSize = true, MinimumSize = new Size(90, 30), DialogResult = DialogResult.Cancel };
        buttons.Controls.AddRange(new Control[] { ok, cancel });
        layout.Controls.Add(buttons);
        Controls.Add(layout);
        // Enter acts as Connect and Escape as Cancel.
        AcceptButton = ok; CancelButton = cancel;
        Theme.Apply(this);
    }
    /// <summary>
    /// Surrounding whitespace is trimmed, so the result can be shorter than 7 characters or empty.
    /// </summary>
    public string Code => _codeTextBox.Text.Trim();
}
