using System.Drawing.Drawing2D;

namespace BrinoRen.UI;

/// <summary>
///     Wraps a borderless TextBox in a rounded, bordered chrome. Keeps the native TextBox for editing,
///     selection, IME and caret behavior.
/// </summary>
internal sealed class ModernTextBox : Control
{
    private readonly string? _glyph;
    private readonly Label _placeholder;

    /// <summary>Wraps <paramref name="inner" /> in a chrome of the given <paramref name="height" />, with an optional glyph on the left.</summary>
    public ModernTextBox(TextBox inner, string? glyph = null, int height = 38)
    {
        // The placeholder is a label, not the native ghost text: WinForms draws that one in SystemColors.GrayText,
        // a fixed grey that never follows the theme.
        _placeholder = new Label
        {
            Text = inner.PlaceholderText,
            AutoSize = false,
            ForeColor = Theme.TextMuted,
            BackColor = Theme.Surface,
            Font = inner.Font,
            Cursor = Cursors.IBeam,
            TextAlign = ContentAlignment.MiddleLeft,
        };

        // The native ghost text is cleared so it is not drawn under the label.
        inner.PlaceholderText = "";
        // Clicking the label forwards focus to the field, because the label sits on top and would
        // otherwise take the click.
        _placeholder.Click += delegate { inner.Focus(); }; // a label takes the mouse instead of the field behind it
        inner.TextChanged += delegate { RefreshPlaceholder(); };
        inner.GotFocus += delegate { RefreshPlaceholder(); };
        inner.LostFocus += delegate { RefreshPlaceholder(); };

        SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        Inner = inner;
        _glyph = glyph;
        BackColor = Color.Transparent;
        Height = height;
        inner.BorderStyle = BorderStyle.None;
        inner.BackColor = Theme.Surface;
        inner.ForeColor = Theme.Text;
        // The chrome repaints on focus change because its border colour and width depend on
        // Inner.Focused.
        inner.GotFocus += delegate { Invalidate(); };
        inner.LostFocus += delegate { Invalidate(); };
        Controls.Add(inner);
        Controls.Add(_placeholder);
        // The label is brought to the front so it covers the empty field.
        _placeholder.BringToFront();
        Cursor = Cursors.IBeam;
        Click += delegate { inner.Focus(); };
        Layout();
    }

    public TextBox Inner
    {
        get;
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        Layout();
    }

    /// <summary>Places the field and the placeholder label inside the chrome.</summary>
    private void Layout()
    {
        // With a glyph, the text starts at 36 pixels, just past the glyph drawn from 8 to 32
        // pixels.
        var textInset = _glyph == null ? 12 : 36;
        // The width never goes below 10, so a very narrow chrome still keeps a usable field.
        Inner.Width = Math.Max(10, Width - textInset - 12);
        Inner.Location = new Point(textInset, Math.Max(2, (Height - Inner.PreferredHeight) / 2));
        // The label is shifted 2 pixels left and 1 pixel up, and made 2 pixels taller, relative to
        // the field.
        _placeholder.Bounds = new Rectangle(textInset - 2, Inner.Top - 1, Inner.Width, Inner.Height + 2);
        RefreshPlaceholder();
    }

    private void RefreshPlaceholder() =>
        _placeholder.Visible = Inner.Text.Length == 0 && !Inner.Focused && _placeholder.Text.Length > 0;

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var path = Theme.Rounded(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 6);
        using var fill = new SolidBrush(Theme.Surface);
        using var pen = new Pen(Inner.Focused ? Theme.Accent : Theme.Border, Inner.Focused ? 1.5f : 1f);
        g.FillPath(fill, path);
        g.DrawPath(pen, path);

        if (_glyph is not null)
        {
            using var glyphFont = Theme.At(11f);
            var rect = new Rectangle(8, 0, 24, Height);
            TextRenderer.DrawText(g, _glyph, glyphFont, rect, Theme.TextMuted, TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
        }
    }
}
