using System.Runtime.CompilerServices;

// Stand-in for TextBox.PlaceholderText (.NET Core 3.0+), which net48 and Mono's WinForms lack;
// Form1, AddMachineDialog, SettingsDialog, ChatForm and ModernTextBox set or read it. As in .NET,
// the grey text shows while the box is empty and has no focus. It is a label laid over the box,
// kept per box in a ConditionalWeakTable.
internal static class TextBoxPlaceholderShim
{
    private static readonly ConditionalWeakTable<TextBox, Label> Placeholders = new();

    extension(TextBox box)
    {
        public string PlaceholderText
        {
            get => Placeholders.TryGetValue(box, out var label) ? label.Text : string.Empty;
            set
            {
                var label = Placeholders.GetValue(box, Attach);
                label.Text = value ?? string.Empty;
                Refresh(box, label);
            }
        }
    }

    private static Label Attach(TextBox box)
    {
        // Font and background are left unset, so the label takes the box's own.
        // The label sits inside the box's border and keeps that inset as the box resizes.
        var label = new Label
        {
            Bounds = Rectangle.Inflate(box.ClientRectangle, -2, -2),
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
            AutoSize = false,
            ForeColor = SystemColors.GrayText,
            Cursor = Cursors.IBeam,
            UseMnemonic = false,
        };
        label.Click += delegate { box.Focus(); };
        EventHandler refresh = delegate { Refresh(box, label); };
        box.TextChanged += refresh;
        box.GotFocus += refresh;
        box.LostFocus += refresh;
        box.MultilineChanged += refresh;
        box.Controls.Add(label);
        return label;
    }

    private static void Refresh(TextBox box, Label label)
    {
        label.TextAlign = box.Multiline ? ContentAlignment.TopLeft : ContentAlignment.MiddleLeft;
        label.Visible = label.Text.Length > 0 && box.TextLength == 0 && !box.Focused;
    }
}
