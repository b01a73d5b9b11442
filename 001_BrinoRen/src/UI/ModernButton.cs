using System.ComponentModel;
using System.Drawing.Drawing2D;

namespace BrinoRen.UI;

/// <summary>
///     A fully owner-drawn button with a rounded outline and an optional glyph drawn before its text.
/// </summary>
internal sealed class ModernButton : Control
{
    private bool _hover;

    private bool _pressed;

    // Space between the glyph and the text, in device-independent pixels.
    private const int GlyphGap = 7;

    /// <summary>
    /// NoPrefix keeps an ampersand as literal text, and the same flags are used for measuring and
    /// drawing so widths match.
    /// </summary>
    private const TextFormatFlags MeasureFlags = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;

    public ModernButton(string text, ButtonKind kind = ButtonKind.Secondary, string? glyph = null)
    {
        SetStyle(ControlStyles.SupportsTransparentBackColor
                 | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.AllPaintingInWmPaint
                 | ControlStyles.ResizeRedraw
                 | ControlStyles.Selectable
                 | ControlStyles.UserPaint, true);

        Text = text;
        Kind = kind;
        Glyph = glyph;
        Font = kind == ButtonKind.Primary ? Theme.BodyBold : Theme.Body;
        Cursor = Cursors.Hand;
        BackColor = Color.Transparent;
        Margin = new Padding(0, 0, 8, 0);
        Height = 36;
        TabStop = true;

        // The width is set before the handle exists and is refitted once the handle is created.
        FitWidth();
    }

    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public ButtonKind Kind
    {
        get;
        set;
    }

    /// <summary>
    ///     An icon drawn just before the text. The label has to say what the icon means ("Replay viewer", not just a camera),
    ///     so the glyph is a reinforcement next to the label and never a substitute for it.
    /// </summary>
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string? Glyph
    {
        get;
        set;
    }

    /// <summary>Draws the label in the bold body font.</summary>
    public void Bold() => Font = Theme.BodyBold;

    /// <summary>
    ///     Fits the width to the text and the glyph, never narrower than the height.
    /// </summary>
    public void FitWidth()
    {
        // CreateGraphics forces handle creation, so calling this from the constructor already
        // needs a window handle.
        using var g = CreateGraphics();
        var textWidth = TextRenderer.MeasureText(g, Text, Font, Size.Empty, MeasureFlags).Width;
        var glyphWidth = 0;
        if (Glyph is not null)
        {
            using var glyphFont = Theme.At(11f);
            // The gap is only added when there is text beside the glyph.
            glyphWidth = GlyphWidth(g, glyphFont) + (Text.Length == 0 ? 0 : Pixels(GlyphGap));
        }

        // Padding is 30 DIP with text and 12 DIP for a glyph alone. At 144 DPI, text 60 px and no
        // glyph give max(36, 60 + 45) = 105.
        Width = Math.Max(Height, textWidth + glyphWidth + Pixels(Text.Length == 0 ? 12 : 30));
    }

    /// <summary>
    ///     The horizontal padding is written in device-independent pixels and multiplied by the DPI in use: otherwise the
    ///     buttons would be as wide as a screen at 100% only.
    /// </summary>
    private int Pixels(int px) => px * DeviceDpi / 96;

    /// <summary>
    ///     Width of the icon, at least 16 device-independent pixels.
    /// </summary>
    private int GlyphWidth(IDeviceContext g, Font glyphFont) => Math.Max(Pixels(16), TextRenderer.MeasureText(g, Glyph, glyphFont, Size.Empty, MeasureFlags).Width);

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        // A text change refits without the no-shrink rule, so the button can become narrower.
        FitWidth();
        Invalidate();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        RefitWidth();
    }

    protected override void OnFontChanged(EventArgs e)
    {
        base.OnFontChanged(e);
        RefitWidth();
    }

    // Mono's WinForms has no OnDpiChangedAfterParent to override (no per-monitor DPI changes), so
    // the width is refitted on handle creation and font changes only.

    /// <summary>
    ///     Fits the width again after a font or DPI change (<see cref="FitWidth" />), without shrinking the button.
    /// </summary>
    private void RefitWidth()
    {
        // The width before the refit is kept so a font or DPI change never shrinks a button that a
        // layout has already widened.
        var previousWidth = Width;
        FitWidth();
        if (Width < previousWidth)
        {
            // Never narrower than it was before.
            Width = previousWidth;
        }

        Invalidate();
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        base.OnMouseEnter(e);
        _hover = true;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hover = false;
        // The pressed state is cleared on leave, so dragging off the button leaves it unpressed.
        _pressed = false;
        Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        _pressed = true;
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        _pressed = false;
        Invalidate();
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        base.OnEnabledChanged(e);
        Invalidate();
    }

    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
        Invalidate();
    }

    protected override void OnLostFocus(EventArgs e)
    {
        base.OnLostFocus(e);
        Invalidate();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode is Keys.Enter or Keys.Space)
        {
            // Enter and Space raise Click directly. Repeated KeyDown from a held key clicks again.
            OnClick(EventArgs.Empty);
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        var (fill, border, ink) = Colors();

        // The 0.5 offsets put the 1-pixel pen on pixel centres so the outline is not blurred or
        // clipped.
        using (var path = Theme.Rounded(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 6))
        {
            using var brush = new SolidBrush(fill);
            g.FillPath(brush, path);
            if (border != Color.Transparent)
            {
                using var pen = new Pen(border);
                g.DrawPath(pen, path);
            }
        }

        // Keyboard focus ring, drawn inside the border and only when focus cues are shown.
        if (Focused && ShowFocusCues)
        {
            using var focusPath = Theme.Rounded(new RectangleF(2.5f, 2.5f, Width - 5.5f, Height - 5.5f), 5);
            using var pen = new Pen(Theme.Accent, 1.5f);
            g.DrawPath(pen, focusPath);
        }

        var textFlags = TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix;

        if (Glyph is null)
        {
            TextRenderer.DrawText(g, Text, Font, ClientRectangle, ink, textFlags | TextFormatFlags.HorizontalCenter);
            return;
        }

        // The icon and the text are drawn side by side, centred as a pair.
        using var glyphFont = Theme.At(11f);
        if (Text.Length == 0)
        {
            TextRenderer.DrawText(g, Glyph, glyphFont, ClientRectangle, ink, textFlags | TextFormatFlags.HorizontalCenter);
            return;
        }

        // The pair is laid out by hand from the measured widths.
        var textWidth = TextRenderer.MeasureText(g, Text, Font, Size.Empty, MeasureFlags).Width;
        var glyphWidth = GlyphWidth(g, glyphFont);
        var gap = Pixels(GlyphGap);
        // The glyph, gap and text are centred as one block. The value is clamped at 0 so an
        // overfull button starts at its left edge.
        var left = Math.Max(0, (Width - (glyphWidth + gap + textWidth)) / 2);

        TextRenderer.DrawText(g, Glyph, glyphFont, new Rectangle(left, 0, glyphWidth, Height), ink, textFlags | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);
        // The text rectangle gets 4 extra DIP so NoPadding rendering does not clip the last
        // character.
        TextRenderer.DrawText(g, Text, Font, new Rectangle(left + glyphWidth + gap, 0, textWidth + Pixels(4), Height), ink, textFlags | TextFormatFlags.NoPadding);
    }

    private (Color Fill, Color Border, Color Ink) Colors()
    {
        if (!Enabled)
        {
            return (Theme.SurfaceAlt, Theme.Border, Theme.TextMuted);
        }

        return Kind switch
        {
            ButtonKind.Primary => (_pressed ? Theme.AccentHover : _hover ? Theme.AccentHover : Theme.Accent, Color.Transparent, Theme.OnAccent),
            ButtonKind.Danger => (_hover ? Theme.DangerSoft : Theme.Surface, _hover ? Theme.Danger : Theme.Border, Theme.Danger),
            ButtonKind.Subtle => (_hover ? Theme.SurfaceHover : Color.Transparent, Color.Transparent, _hover ? Theme.Accent : Theme.Text),
            _ => (_pressed ? Theme.Border : _hover ? Theme.SurfaceHover : Theme.Surface, Theme.Border, Theme.Text),
        };
    }
}
